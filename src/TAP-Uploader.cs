/*
 * Collects local .tap files by drag-and-drop or a file dialog, uploads them through the WebDav
 * helper to the folder named in the loaded CloudConfig, and shows the list of programs already
 * stored there. MainForm keeps the chosen paths in a list that is mirrored, in the same order, by
 * a ListBox. Two BackgroundWorkers run the upload and the remote listing off the UI thread, and
 * their completion handlers update the controls back on it. An upload first checks and sums every
 * file, then checks the folder, then sends the files one at a time while reporting byte-based
 * progress, and afterwards requests a fresh listing. Program.Main loads the config and either runs
 * one console mode chosen by the first argument or opens the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PlasmaTapUploader
{
    /// <summary>
    /// Window with two halves: a local upload queue at the top and the remote program list below,
    /// laid out for a 650x650 client area.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly CloudConfig config;
        /// <summary>
        /// Full local paths in the order added; index i corresponds to item i in fileList, and
        /// every clear or add touches both.
        /// </summary>
        private readonly List<string> files = new List<string>();
        private readonly Label hintLabel = new Label();
        private readonly ListBox fileList = new ListBox();
        private readonly Button chooseButton = new Button();
        private readonly Button clearButton = new Button();
        private readonly Button uploadButton = new Button();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// Runs UploadWork; while it is busy, drops, button clicks and closing are refused.
        /// </summary>
        private readonly BackgroundWorker worker = new BackgroundWorker();
        private readonly Label remoteHeading = new Label();
        private readonly ListView remoteList = new ListView();
        private readonly Button refreshButton = new Button();
        private readonly Label remoteStatus = new Label();
        /// <summary>
        /// Runs WebDav.ListPrograms for the lower list; RefreshPrograms guards it against a second
        /// concurrent start.
        /// </summary>
        private readonly BackgroundWorker listWorker = new BackgroundWorker();

        /// <summary>
        /// Places every control at fixed coordinates matching the 650x650 design, then wires events
        /// and both workers; LayoutControls later stretches the same coordinates when the window
        /// grows.
        /// </summary>
        public MainForm(CloudConfig config)
        {
            this.config = config;
            Text = "Plasma TAP-Uploader";
            Font = new Font("Segoe UI", 9.0f);
            ClientSize = new Size(650, 650);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            AllowDrop = true;

            Label title = new Label
            {
                Text = "TAP-Dateien hier hineinziehen",
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 17),
            };
            hintLabel.Text = "Ziel: Nextcloud " + config.Folder + "  |  Gleiche Dateinamen werden ersetzt.";
            hintLabel.Location = new Point(22, 53);
            hintLabel.Size = new Size(605, 22);
            hintLabel.AutoEllipsis = true;
            fileList.Location = new Point(22, 82);
            fileList.Size = new Size(605, 140);
            fileList.IntegralHeight = false;
            fileList.AllowDrop = true;
            chooseButton.Text = "Dateien auswaehlen...";
            chooseButton.Location = new Point(22, 234);
            chooseButton.Size = new Size(150, 30);
            clearButton.Text = "Liste leeren";
            clearButton.Location = new Point(180, 234);
            clearButton.Size = new Size(105, 30);
            uploadButton.Text = "Nach Nextcloud hochladen";
            uploadButton.Location = new Point(420, 234);
            uploadButton.Size = new Size(207, 30);
            progressBar.Location = new Point(22, 277);
            progressBar.Size = new Size(605, 15);
            statusLabel.Text = "Bereit. Nach erfolgreichem Upload den ESP per Reset neu starten.";
            statusLabel.Location = new Point(22, 302);
            statusLabel.Size = new Size(605, 28);
            statusLabel.AutoEllipsis = true;

            remoteHeading.Text = "Programme in Nextcloud";
            remoteHeading.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            remoteHeading.AutoSize = true;
            remoteHeading.Location = new Point(22, 344);
            refreshButton.Text = "Aktualisieren";
            refreshButton.Location = new Point(522, 342);
            refreshButton.Size = new Size(105, 29);
            remoteList.Location = new Point(22, 379);
            remoteList.Size = new Size(605, 224);
            remoteList.View = View.Details;
            remoteList.FullRowSelect = true;
            remoteList.GridLines = true;
            remoteList.Columns.Add("Programm", 355);
            remoteList.Columns.Add("Groesse", 95);
            remoteList.Columns.Add("Geaendert", 130);
            remoteStatus.Text = "Lade Programmliste...";
            remoteStatus.Location = new Point(22, 612);
            remoteStatus.Size = new Size(605, 25);
            remoteStatus.AutoEllipsis = true;

            Controls.AddRange(new Control[] {
                title, hintLabel, fileList, chooseButton, clearButton, uploadButton,
                progressBar, statusLabel, remoteHeading, refreshButton, remoteList, remoteStatus
            });
            ApplyDarkTheme();
            // Size already reflects ClientSize here, so the window cannot be shrunk below the
            // designed layout, and LayoutControls only ever has to widen or lengthen controls.
            MinimumSize = Size;
            ClientSizeChanged += delegate { LayoutControls(); };
            LayoutControls();

            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            fileList.DragEnter += OnDragEnter;
            fileList.DragDrop += OnDragDrop;
            chooseButton.Click += delegate { ChooseFiles(); };
            clearButton.Click += delegate
            {
                files.Clear();
                fileList.Items.Clear();
                progressBar.Value = 0;
                statusLabel.Text = "Liste geleert.";
            };
            uploadButton.Click += delegate { StartUpload(); };
            refreshButton.Click += delegate { RefreshPrograms(); };
            // The first listing starts once the form is visible, so the "loading" text shows while
            // the request runs.
            Shown += delegate { RefreshPrograms(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing is refused while either worker runs, so the form stays open until the
                // upload or listing completes and the user must close it again.
                if (worker.IsBusy || listWorker.IsBusy) e.Cancel = true;
            };

            // Runs on a pool thread; an exception thrown by ListPrograms is not caught here but
            // arrives as e.Error in the completed handler.
            listWorker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                e.Result = WebDav.ListPrograms(config);
            };
            listWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                // Re-enabled before the error check so that the user can retry after a failure as
                // well as after a success.
                refreshButton.Enabled = true;
                if (e.Error != null)
                {
                    remoteStatus.Text = "Programmliste konnte nicht geladen werden: " + WebDav.FriendlyError(e.Error);
                    return;
                }
                var programs = (List<WebDav.RemoteProgram>)e.Result;
                // BeginUpdate/EndUpdate suspend repainting while all rows are replaced; the
                // finally block ensures painting resumes even if adding a row throws.
                remoteList.BeginUpdate();
                try
                {
                    remoteList.Items.Clear();
                    foreach (WebDav.RemoteProgram p in programs)
                    {
                        var item = new ListViewItem(p.Name);
                        // "N0" groups digits by the current culture, for example 12345 becomes
                        // "12,345 B" or "12.345 B".
                        item.SubItems.Add(p.Size.ToString("N0") + " B");
                        item.SubItems.Add(p.Modified.HasValue
                            ? p.Modified.Value.ToString("dd.MM.yyyy HH:mm") : "-");
                        remoteList.Items.Add(item);
                    }
                }
                finally
                {
                    remoteList.EndUpdate();
                }
                remoteStatus.Text = programs.Count + " .tap-Programm(e) im Nextcloud-Ordner.";
            };

            // ReportProgress throws unless this is set, so it must be true before the upload
            // starts.
            worker.WorkerReportsProgress = true;
            worker.DoWork += UploadWork;
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                // Clamped to 0..100 because ProgressBar.Value throws outside its default range.
                progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                statusLabel.Text = (string)e.UserState;
            };
            worker.RunWorkerCompleted += UploadCompleted;
        }

        private void ApplyDarkTheme()
        {
            BackColor = Color.Black;
            ForeColor = Color.WhiteSmoke;
            Color surface = Color.FromArgb(32, 32, 32);
            fileList.BackColor = surface; fileList.ForeColor = ForeColor;
            remoteList.BackColor = surface; remoteList.ForeColor = ForeColor;
            foreach (Button button in new Button[] { chooseButton, clearButton, uploadButton, refreshButton })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.UseVisualStyleBackColor = false;
                button.BackColor = Color.FromArgb(48, 48, 48);
                button.ForeColor = ForeColor;
                button.FlatAppearance.BorderColor = Color.Gray;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(64, 64, 64);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(80, 80, 80);
            }
        }

        private void LayoutControls()
        {
            // 45 is the 22-pixel left margin plus a 23-pixel right margin; at the designed width
            // of 650 this gives 605, the width used in the constructor.
            int contentWidth = ClientSize.Width - 45;
            // Height beyond 650 goes entirely to the remote list; at a height of 800 the extra is
            // 150, the list becomes 374 high and remoteStatus moves down to 762.
            int extraHeight = Math.Max(0, ClientSize.Height - 650);

            hintLabel.Width = contentWidth;
            fileList.SetBounds(22, 82, contentWidth, 140);
            chooseButton.Top = clearButton.Top = uploadButton.Top = 234;
            // Keeps a 23-pixel right margin; at width 650 this is 650 - 23 - 207 = 420, the
            // designed position.
            uploadButton.Left = ClientSize.Width - 23 - uploadButton.Width;
            progressBar.SetBounds(22, 277, contentWidth, 15);
            statusLabel.SetBounds(22, 302, contentWidth, 28);

            refreshButton.SetBounds(ClientSize.Width - 23 - refreshButton.Width, 342, 105, 29);
            remoteHeading.Top = 344;
            remoteList.SetBounds(22, 379, contentWidth, 224 + extraHeight);
            // The size and date columns take 95 + 130 pixels, and the 250 leaves room for borders;
            // at 605 the first column is 355, its design width.
            remoteList.Columns[0].Width = Math.Max(355, contentWidth - 250);
            remoteStatus.SetBounds(22, 612 + extraHeight, contentWidth, 25);
        }

        private void RefreshPrograms()
        {
            // RunWorkerAsync throws on a busy worker, so a click during a load, or an upload
            // finishing mid-load, is simply ignored.
            if (listWorker.IsBusy) return;
            refreshButton.Enabled = false;
            remoteStatus.Text = "Lade Programmliste...";
            listWorker.RunWorkerAsync();
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, and none while an upload runs, because the queue must
            // not change under it.
            e.Effect = worker.IsBusy || !e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.None : DragDropEffects.Copy;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            // The FileDrop format delivers a string array of paths; AddFiles tolerates a null
            // result.
            if (!worker.IsBusy) AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));
        }

        private void ChooseFiles()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "TAP-Dateien waehlen";
                dialog.Filter = "TAP-Dateien (*.tap)|*.tap";
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Adds each path that passes the filters and counts every rejection, including paths
        /// FileInfo cannot handle, which are caught below.
        /// </summary>
        private void AddFiles(string[] paths)
        {
            if (paths == null) return;
            int ignored = 0;
            foreach (string path in paths)
            {
                try
                {
                    var info = new FileInfo(path);
                    // The name must be non-empty, end in .tap in any case, and otherwise use only
                    // letters, digits, underscore, dot and hyphen, so "my game.tap" with a space
                    // is rejected.
                    if (!info.Exists || info.Length == 0 || !Regex.IsMatch(info.Name, @"^[A-Za-z0-9_.-]+\.tap$", RegexOptions.IgnoreCase))
                    {
                        ignored++;
                        continue;
                    }
                    bool duplicate = false;
                    // Duplicates are judged by file name alone, case-insensitively, since two
                    // different folders holding a.tap would end up under the same remote name.
                    foreach (string old in files)
                    {
                        if (String.Equals(Path.GetFileName(old), info.Name, StringComparison.OrdinalIgnoreCase)) duplicate = true;
                    }
                    if (duplicate)
                    {
                        ignored++;
                        continue;
                    }
                    files.Add(info.FullName);
                    fileList.Items.Add(info.Name + "  (" + info.Length + " Bytes)");
                }
                catch (Exception) { ignored++; }
            }
            // A batch with any rejection shows only the skip count, not the new total.
            statusLabel.Text = ignored > 0
                ? ignored + " Datei(en) uebersprungen: nur nichtleere .tap-Dateien mit einfachen Namen; keine doppelten Namen."
                : files.Count + " Datei(en) bereit.";
        }

        private void StartUpload()
        {
            // The count check guarantees at least one file, which together with the non-empty
            // check in UploadWork keeps the byte total above zero.
            if (worker.IsBusy || files.Count == 0) return;
            chooseButton.Enabled = clearButton.Enabled = uploadButton.Enabled = false;
            progressBar.Value = 0;
            // The worker receives a copy, so it reads a snapshot independent of later changes to
            // files.
            worker.RunWorkerAsync(new List<string>(files));
        }

        /// <summary>
        /// Runs on the worker thread; errors are caught and returned as an UploadFailure so that
        /// the number of finished files reaches the completed handler.
        /// </summary>
        private void UploadWork(object sender, DoWorkEventArgs e)
        {
            var paths = (List<string>)e.Argument;
            long sent = 0, total = 0;
            int completed = 0;
            try
            {
                foreach (string path in paths)
                {
                    var info = new FileInfo(path);
                    // All files are checked before anything is sent, so a missing or emptied file
                    // aborts the batch before the first transfer.
                    if (!info.Exists || info.Length == 0) throw new InvalidOperationException("Eine ausgewaehlte Datei fehlt oder ist leer.");
                    total += info.Length;
                }
                // The folder is checked once, before the first upload.
                WebDav.CheckFolder(config);
                foreach (string path in paths)
                {
                    string name = Path.GetFileName(path);
                    // Progress is byte-based across the whole batch; with 1000- and 2000-byte
                    // files, the second file starts at 100 * 1000 / 3000 = 33 percent.
                    worker.ReportProgress((int)(100.0 * sent / total), "Lade hoch: " + name + " (" + (completed + 1) + "/" + paths.Count + ")");
                    // The callback receives the bytes just written; sent accumulates across all
                    // files and is capped at 100 percent in case the reported counts exceed the
                    // measured sizes.
                    WebDav.Upload(config, path, delegate(int count)
                    {
                        sent += count;
                        worker.ReportProgress((int)Math.Min(100.0, 100.0 * sent / total), "Lade hoch: " + name + " (" + (completed + 1) + "/" + paths.Count + ")");
                    });
                    // Counts only files for which Upload returned; a throw leaves it at the number
                    // already finished.
                    completed++;
                }
                e.Result = completed;
            }
            catch (Exception error)
            {
                e.Result = new UploadFailure { Completed = completed, Error = error };
            }
        }

        private void UploadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            chooseButton.Enabled = clearButton.Enabled = uploadButton.Enabled = true;
            // Result is read only when Error is null, because reading Result on a run with an
            // error rethrows that error.
            UploadFailure failure = e.Error != null ? null : e.Result as UploadFailure;
            if (e.Error != null || failure != null)
            {
                Exception error = e.Error ?? failure.Error;
                int completed = failure == null ? 0 : failure.Completed;
                // files still matches the uploaded snapshot, since the controls that change it
                // were disabled during the upload.
                statusLabel.Text = completed + " von " + files.Count + " Datei(en) hochgeladen. Fehler: " + WebDav.FriendlyError(error);
                MessageBox.Show(this, statusLabel.Text, "Upload fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                RefreshPrograms();
                return;
            }
            progressBar.Value = 100;
            statusLabel.Text = e.Result + " Datei(en) in Nextcloud gespeichert. Jetzt den ESP per Reset neu starten.";
            MessageBox.Show(this, statusLabel.Text, "Upload abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshPrograms();
        }

        /// <summary>
        /// Carries a partial count and the cause out of UploadWork as its result.
        /// </summary>
        private sealed class UploadFailure
        {
            public int Completed;
            public Exception Error;
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Set before any request is made, so every later WebDav connection negotiates TLS
                // 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                CloudConfig config = CloudConfig.Load();
                // Only the first argument is examined; each console mode returns 0 when it
                // finishes, and any exception falls through to the catch, which returns 1.
                if (args.Length > 0 && args[0] == "--check")
                {
                    WebDav.CheckFolder(config);
                    Console.WriteLine("Nextcloud-Ordner erreichbar: " + config.Folder);
                    return 0;
                }
                if (args.Length > 0 && args[0] == "--list")
                {
                    Console.WriteLine("Programme im Nextcloud-Ordner: " + WebDav.ListPrograms(config).Count);
                    return 0;
                }
                if (args.Length > 0 && args[0] == "--test-upload")
                {
                    WebDav.WriteTest(config);
                    Console.WriteLine("Test-Upload erfolgreich und Testdatei entfernt.");
                    return 0;
                }
                if (args.Length > 0 && args[0] == "--smoke")
                {
                    // Builds the form without showing it and prints the number of its direct child
                    // controls, twelve after the constructor's AddRange.
                    using (var form = new MainForm(config)) Console.WriteLine("Oberflaeche bereit: " + form.Controls.Count + " Steuerelemente.");
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(config));
                return 0;
            }
            catch (Exception exception)
            {
                // With an argument the error goes to standard error; without one it is shown in a
                // message box.
                if (args.Length > 0) Console.Error.WriteLine(WebDav.FriendlyError(exception));
                else MessageBox.Show(WebDav.FriendlyError(exception), "TAP-Uploader", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}

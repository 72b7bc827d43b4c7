/*
 * Builds MainForm from a real config and drives it through reflection: it reads private controls
 * by field name and calls the protected OnDragDrop with a file-drop DataObject, so no mouse is
 * needed. Tests that Show the form let its remote list load finish through WaitForList before
 * acting or asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PlasmaTapUploader.Tests {
  /// <summary>MainForm as Program.Main builds it, driven through its events under Xvfb.</summary>
  public class WindowTests {
    /// <summary>
    /// If MainForm's field is renamed, GetField returns null and this throws a
    /// NullReferenceException. If its type changes, the cast fails.
    /// </summary>
    private static T Get<T>(MainForm form, string field) {
      return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static void Drop(MainForm form, params string[] paths) {
      var data = new DataObject(DataFormats.FileDrop, paths);
      // Calling Control.OnDragDrop raises the form's DragDrop handlers directly, without
      // DragEnter. The position is zero and the effect is Copy.
      typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(form, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
    }

    // The count line reads "Lade Programmliste..." from the constructor and from each refresh
    // until the load completes, so this also waits for a Shown that has not fired yet.
    private static void WaitForList(MainForm form) {
      // The 30-second cap stops a hung load from blocking the run. DoEvents lets the load's result
      // reach the UI thread, and Sleep keeps the loop from spinning.
      DateTime end = DateTime.Now.AddSeconds(30);
      while (Get<Label>(form, "remoteStatus").Text == "Lade Programmliste..." && DateTime.Now < end) {
        Application.DoEvents();
        Thread.Sleep(20);
      }
    }

    [Fact]
    public void DroppedFilesAreCheckedAndSkippedOnesCounted() {
      string directory = Helpers.TempDir();
      Directory.CreateDirectory(Path.Combine(directory, "zweit"));
      File.WriteAllText(Path.Combine(directory, "teil_1.tap"), "G0");
      File.WriteAllText(Path.Combine(directory, "leer.tap"), "");
      File.WriteAllText(Path.Combine(directory, "mit leerzeichen.tap"), "G0");
      File.WriteAllText(Path.Combine(directory, "notiz.txt"), "G0");
      File.WriteAllText(Path.Combine(directory, "zweit", "TEIL_1.TAP"), "G1");
      File.WriteAllText(Path.Combine(directory, "Teil-2.TAP"), "G0 X1");

      using (var form = new MainForm(Helpers.Load(Helpers.Shipped))) {
        // Only teil_1.tap is accepted. The others are skipped: an empty file, a name with a space,
        // a non-.tap file, the same name in another case from another folder, and a missing path,
        // which makes five.
        Drop(form, new[] { "teil_1.tap", "leer.tap", "mit leerzeichen.tap", "notiz.txt", "zweit/TEIL_1.TAP", "fehlt.tap" }
          .Select(name => Path.Combine(directory, name)).ToArray());
        // Each entry shows the name, two spaces, then the byte count in parentheses; "G0" is 2
        // bytes.
        Assert.Equal(new[] { "teil_1.tap  (2 Bytes)" }, Get<ListBox>(form, "fileList").Items.Cast<string>());
        Assert.StartsWith("5 Datei(en) uebersprungen", Get<Label>(form, "statusLabel").Text);

        Drop(form, Path.Combine(directory, "Teil-2.TAP"));
        // A second drop adds to the existing list rather than replacing it, giving 2.
        Assert.Equal("2 Datei(en) bereit.", Get<Label>(form, "statusLabel").Text);
      }
    }

    [Fact]
    public void ClearEmptiesListAndProgress() {
      string file = Path.Combine(Helpers.TempDir(), "teil.tap");
      File.WriteAllText(file, "G0");

      using (var form = new MainForm(Helpers.Load(Helpers.Shipped))) {
        // PerformClick needs a visible button; the list load that Show starts is let finish.
        form.Show();
        WaitForList(form);
        Drop(form, file);
        // The bar is set by hand so the test can see that Clear resets it to 0.
        Get<ProgressBar>(form, "progressBar").Value = 40;
        Get<Button>(form, "clearButton").PerformClick();
        Assert.Empty(Get<ListBox>(form, "fileList").Items);
        Assert.Equal(0, Get<ProgressBar>(form, "progressBar").Value);
        Assert.Equal("Liste geleert.", Get<Label>(form, "statusLabel").Text);

        // The same name may be added again, so the file list behind the box was emptied too.
        Drop(form, file);
        Assert.Equal("1 Datei(en) bereit.", Get<Label>(form, "statusLabel").Text);
      }
    }

    [Fact]
    public void ShownWindowLoadsRemoteListAndRefreshReloadsIt() {
      // A fresh folder makes the count exactly 1 after the single upload.
      CloudConfig config = Helpers.NewFolder();
      string directory = Helpers.TempDir();
      File.WriteAllBytes(Path.Combine(directory, "b.tap"), new byte[1234]);
      File.WriteAllText(Path.Combine(directory, "a.tap"), "G0");
      WebDav.Upload(config, Path.Combine(directory, "b.tap"), count => {});

      using (var form = new MainForm(config)) {
        Assert.Contains(config.Folder, Get<Label>(form, "hintLabel").Text);
        form.Show();
        WaitForList(form);
        ListView list = Get<ListView>(form, "remoteList");
        // The size uses the current culture's N0 grouping plus " B". The date must match
        // dd.dd.dddd dd:dd.
        Assert.Equal(new[] { "b.tap", 1234.ToString("N0") + " B" }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(2).Select(item => item.Text));
        Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d$", list.Items[0].SubItems[2].Text);
        Assert.Equal("1 .tap-Programm(e) im Nextcloud-Ordner.", Get<Label>(form, "remoteStatus").Text);

        WebDav.Upload(config, Path.Combine(directory, "a.tap"), count => {});
        Get<Button>(form, "refreshButton").PerformClick();
        WaitForList(form);
        // The refresh lists the later upload too, sorted ahead of b.tap.
        Assert.Equal(new[] { "a.tap", "b.tap" }, list.Items.Cast<ListViewItem>().Select(item => item.Text));
      }
    }

    [Fact]
    public void RefreshErrorIsShownInTheCountLine() {
      // With a folder that does not exist, the load's 404 text appears after a fixed prefix in the
      // count line.
      CloudConfig config = Helpers.Load(Helpers.With("NEXTCLOUD_FOLDER", "/Gibt/Es/Nicht"));
      using (var form = new MainForm(config)) {
        form.Show();
        WaitForList(form);
        Assert.Equal("Programmliste konnte nicht geladen werden: Nextcloud-Ordner nicht gefunden (HTTP 404).", Get<Label>(form, "remoteStatus").Text);
      }
    }
  }
}

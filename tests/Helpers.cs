using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// All tests share the config.h that CloudConfig.Load reads and the stand-in's folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlasmaTapUploader.Tests {
  internal static class Helpers {
    // The test's base directory is tests/bin/CONFIGURATION/net48/.
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    public static readonly string Shipped = File.ReadAllText(Path.Combine(Root, "include", "config.h"));

    /// <summary>The shipped include/config.h with one value replaced.</summary>
    public static string With(string name, string value) {
      return Regex.Replace(Shipped, "(" + name + @"\s*=\s*"")[^""]*", "${1}" + value);
    }

    /// <summary>Writes config.h where CloudConfig.Load looks from the test's base directory (none
    /// for null), then loads it.</summary>
    public static CloudConfig Load(string text) {
      string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "include", "config.h"));
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.Delete(path);
      if (text != null) {
        File.WriteAllText(path, text);
      }
      return CloudConfig.Load();
    }

    /// <summary>A new, empty sub-folder of the shipped folder on the stand-in, so a test sees only
    /// its own files.</summary>
    public static CloudConfig NewFolder() {
      CloudConfig config = Load(With("NEXTCLOUD_FOLDER", Load(Shipped).Folder + "/test-" + Guid.NewGuid().ToString("N")));
      Send(config, config.BaseUrl, "MKCOL");
      return config;
    }

    public static void Send(CloudConfig config, string url, string method) {
      using (WebDav.Request(config, url, method).GetResponse()) {}
    }

    public static string TempDir() {
      string path = Path.Combine(Path.GetTempPath(), "tap-uploader-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(path);
      return path;
    }

    /// <summary>Runs release/TAP-Uploader.exe with mono as a user does; with a config text, a copy
    /// of it runs in a new tree beside an include/config.h holding that text.</summary>
    public static int Run(string argument, out string output, string configText = null) {
      string exe = Path.Combine(Root, "release", "TAP-Uploader.exe");
      if (configText != null) {
        string tree = TempDir();
        Directory.CreateDirectory(Path.Combine(tree, "release"));
        Directory.CreateDirectory(Path.Combine(tree, "include"));
        File.WriteAllText(Path.Combine(tree, "include", "config.h"), configText);
        string copy = Path.Combine(tree, "release", "TAP-Uploader.exe");
        File.Copy(exe, copy);
        exe = copy;
      }
      ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + argument) {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
      };
      using (Process process = Process.Start(start)) {
        var error = process.StandardError.ReadToEndAsync();
        output = (process.StandardOutput.ReadToEnd() + error.Result).Trim();
        process.WaitForExit();
        return process.ExitCode;
      }
    }
  }
}

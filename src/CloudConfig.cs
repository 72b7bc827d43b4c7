/*
 * Reads the server host, user, app password and target folder from C-style string constants in
 * include/config.h, one directory above the executable's folder, then validates them and builds a
 * CloudConfig. Load calls ReadValue once per key and produces three things: a WebDAV base URL
 * ending in a slash, a ready Basic authorization header, and the raw folder text.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PlasmaTapUploader {
  internal sealed class CloudConfig {
    public string BaseUrl;
    public string Authorization;
    public string Folder;

    /// <summary>
    /// Any missing file, missing key or invalid value throws InvalidOperationException, so a
    /// returned instance has all three fields set.
    /// </summary>
    public static CloudConfig Load() {
      string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
      string configPath = Path.GetFullPath(Path.Combine(appDirectory, "..", "include", "config.h"));
      if (!File.Exists(configPath)) {
        throw new InvalidOperationException("include/config.h fehlt neben dem release-Ordner. Die EXE bitte im Projektordner belassen.");
      }

      string source = File.ReadAllText(configPath);
      string host = ReadValue(source, "NEXTCLOUD_HOST");
      string userName = ReadValue(source, "NEXTCLOUD_USER");
      string appPassword = ReadValue(source, "NEXTCLOUD_APP_PASSWORD");
      string folder = ReadValue(source, "NEXTCLOUD_FOLDER");

      // The host may hold only letters, digits, dots and hyphens plus an optional port of one to
      // five digits, so a scheme or a path in it is rejected. A password that still starts with
      // CHANGE_ME counts as unset.
      if (!Regex.IsMatch(host, "^[A-Za-z0-9.-]+(:[0-9]{1,5})?$") ||
          string.IsNullOrWhiteSpace(userName) ||
          string.IsNullOrWhiteSpace(appPassword) ||
          appPassword.StartsWith("CHANGE_ME", StringComparison.OrdinalIgnoreCase) ||
          !folder.StartsWith("/", StringComparison.Ordinal)) {
        throw new InvalidOperationException("Die Nextcloud-Konfiguration in include/config.h ist unvollstaendig oder ungueltig.");
      }

      string normalized = folder.Trim('/');
      string[] rawParts = normalized.Split('/');
      if (rawParts.Length == 0) {
        throw new InvalidOperationException("NEXTCLOUD_FOLDER ist leer.");
      }
      // Each segment is checked and percent-encoded on its own so the slashes between segments
      // survive. A folder of only slashes leaves a single empty segment and is rejected here. For
      // example, /Plasma Programme becomes Plasma%20Programme.
      for (int index = 0; index < rawParts.Length; index++) {
        if (rawParts[index].Length == 0 || rawParts[index] == "." || rawParts[index] == "..") {
          throw new InvalidOperationException("NEXTCLOUD_FOLDER enthaelt einen ungueltigen Pfadteil.");
        }
        rawParts[index] = Uri.EscapeDataString(rawParts[index]);
      }

      string encodedFolder = string.Join("/", rawParts);
      string encodedUser = Uri.EscapeDataString(userName);
      string credentials = userName + ":" + appPassword;
      // The trailing slash lets WebDav append file names directly and match listed paths against
      // this URL by prefix.
      return new CloudConfig {
        BaseUrl = "https://" + host + "/remote.php/dav/files/" + encodedUser + "/" + encodedFolder + "/",
        Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)),
        Folder = folder
      };
    }

    private static string ReadValue(string source, string name) {
      // Matches a line such as const char* NAME = "..."; with an optional leading static. Group 1
      // holds the literal's contents with its escapes still in place.
      string pattern = @"^\s*(?:static\s+)?const\s+char\s*\*\s*" + Regex.Escape(name) + @"\s*=\s*""((?:\\.|[^""\\])*)""\s*;";
      Match match = Regex.Match(source, pattern, RegexOptions.Multiline);
      if (!match.Success) {
        throw new InvalidOperationException("Konfigurationswert " + name + " fehlt in include/config.h.");
      }
      // Only backslash-quote and double backslash are undone; any other escape sequence stays as
      // written.
      return match.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
    }
  }
}

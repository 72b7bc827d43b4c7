/*
 * Checks how CloudConfig.Load parses config.h text that Helpers.Load writes where Load looks for
 * it. It covers URL building with escaping, the Basic authorization header, and the exact
 * exception messages for invalid values, a missing value and a missing file.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace PlasmaTapUploader.Tests {
  public class SettingsTests {
    [Fact]
    public void LoadBuildsEscapedUrlAndBasicAuthorization() {
      // The text mixes "static const char *" and "const char*" forms, and the password holds a
      // C-escaped quote that must load as a bare quote.
      CloudConfig config = Helpers.Load(
        "static const char *NEXTCLOUD_HOST = \"cloud.example.org:8443\";\n" +
        "const char* NEXTCLOUD_USER = \"max muster\";\n" +
        "static const char *NEXTCLOUD_APP_PASSWORD = \"ge\\\"heim\";\n" +
        "static const char *NEXTCLOUD_FOLDER = \"/Plasma/Teile & Co/\";\n");

      // Each path segment is percent-escaped on its own, with space to %20 and & to %26. Slashes
      // and the trailing slash stay as they are.
      Assert.Equal("https://cloud.example.org:8443/remote.php/dav/files/max%20muster/Plasma/Teile%20%26%20Co/", config.BaseUrl);
      // The header is Base64 of the UTF-8 bytes of "user:password", built from the unescaped
      // values.
      Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("max muster:ge\"heim")), config.Authorization);
    }

    [Theory]
    [InlineData("NEXTCLOUD_HOST", "cloud.example.org/pfad", "Die Nextcloud-Konfiguration in include/config.h ist unvollstaendig oder ungueltig.")]
    [InlineData("NEXTCLOUD_USER", " ", "Die Nextcloud-Konfiguration in include/config.h ist unvollstaendig oder ungueltig.")]
    [InlineData("NEXTCLOUD_APP_PASSWORD", "change_me-app-password", "Die Nextcloud-Konfiguration in include/config.h ist unvollstaendig oder ungueltig.")]
    [InlineData("NEXTCLOUD_FOLDER", "Plasma", "Die Nextcloud-Konfiguration in include/config.h ist unvollstaendig oder ungueltig.")]
    [InlineData("NEXTCLOUD_FOLDER", "/a//b", "NEXTCLOUD_FOLDER enthaelt einen ungueltigen Pfadteil.")]
    [InlineData("NEXTCLOUD_FOLDER", "/a/../b", "NEXTCLOUD_FOLDER enthaelt einen ungueltigen Pfadteil.")]
    public void LoadRejectsInvalidValues(string name, string value, string message) {
      // Messages are compared exactly. The first four cases give the general message, while an
      // empty segment or ".." gives the path-specific one.
      Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => Helpers.Load(Helpers.With(name, value))).Message);
    }

    [Fact]
    public void LoadNamesMissingValueAndMissingFile() {
      // The dot does not match a newline, so only the NEXTCLOUD_USER line is blanked.
      string withoutUser = Regex.Replace(Helpers.Shipped, ".*NEXTCLOUD_USER.*", "");
      Assert.Equal("Konfigurationswert NEXTCLOUD_USER fehlt in include/config.h.",
        Assert.Throws<InvalidOperationException>(() => Helpers.Load(withoutUser)).Message);
      Assert.StartsWith("include/config.h fehlt",
        Assert.Throws<InvalidOperationException>(() => Helpers.Load(null)).Message);
    }
  }
}

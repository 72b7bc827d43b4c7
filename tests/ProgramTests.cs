/*
 * Runs the built program under mono with each command-line switch and compares its console text
 * and exit code. The success cases use the shipped include/config.h. The error cases run a copy of
 * the program in a temporary tree whose config.h has one value replaced, which leaves the shipped
 * file untouched. Where the expected text depends on the server's contents, such as the folder
 * name or the program count, it is computed in-process through CloudConfig and WebDav.
 */
using System.IO;
using Xunit;

namespace PlasmaTapUploader.Tests {
  /// <summary>The switches, run with mono as a user runs them, against the stand-in.</summary>
  public class ProgramTests {
    [Fact]
    public void SmokeBuildsTheWindow() {
      string output;
      Assert.Equal(0, Helpers.Run("--smoke", out output));
      // Mono may add an X locale warning on stderr, after the program's own line.
      Assert.Equal("Oberflaeche bereit: 12 Steuerelemente.", output.Split('\n')[0]);
    }

    [Fact]
    public void CheckReachesTheFolder() {
      string output;
      Assert.Equal(0, Helpers.Run("--check", out output));
      // The folder is read from the shipped config in-process, so the expected line follows
      // whatever folder config.h names.
      Assert.Equal("Nextcloud-Ordner erreichbar: " + Helpers.Load(Helpers.Shipped).Folder, output);
    }

    [Fact]
    public void ListCountsThePrograms() {
      string output;
      Assert.Equal(0, Helpers.Run("--list", out output));
      // The expected count comes from a second listing made right after the run. It only matches
      // because tests run one at a time and nothing changes the folder in between.
      Assert.Equal("Programme im Nextcloud-Ordner: " + WebDav.ListPrograms(Helpers.Load(Helpers.Shipped)).Count, output);
    }

    [Fact]
    public void TestUploadLeavesNoFileBehind() {
      string output;
      Assert.Equal(0, Helpers.Run("--test-upload", out output));
      Assert.Equal("Test-Upload erfolgreich und Testdatei entfernt.", output);

      CloudConfig config = Helpers.Load(Helpers.Shipped);
      // A PROPFIND with Depth 1 returns the folder's direct children in the body, so a leftover
      // check file would show up there by name.
      var request = WebDav.Request(config, config.BaseUrl, "PROPFIND");
      request.Headers["Depth"] = "1";
      using (var response = request.GetResponse())
      using (var reader = new StreamReader(response.GetResponseStream())) {
        Assert.DoesNotContain(".tap-uploader-check-", reader.ReadToEnd());
      }
    }

    [Theory]
    [InlineData("NEXTCLOUD_APP_PASSWORD", "falsches-passwort", "Zugangsdaten wurden von Nextcloud abgelehnt (HTTP 401).")]
    [InlineData("NEXTCLOUD_FOLDER", "/Gibt/Es/Nicht", "Nextcloud-Ordner nicht gefunden (HTTP 404).")]
    [InlineData("NEXTCLOUD_APP_PASSWORD", "CHANGE_ME", "Die Nextcloud-Konfiguration in include/config.h ist unvollstaendig oder ungueltig.")]
    public void CheckReportsErrorsOnTheConsoleWithExitCodeOne(string name, string value, string message) {
      string output;
      // Each case fails before any upload. The CHANGE_ME password gets the same general message as
      // other invalid values, and the run exits with 1.
      Assert.Equal(1, Helpers.Run("--check", out output, Helpers.With(name, value)));
      Assert.Equal(message, output);
    }
  }
}

/*
 * Uses a fresh, empty sub-folder so the listing holds only this test's files. It checks upload
 * byte reporting, replacement by name, and which entries ListPrograms keeps.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PlasmaTapUploader.Tests {
  public class WebDavTests {
    [Fact]
    public void UploadReplacesByNameAndListHoldsOnlyTapFilesSortedByName() {
      CloudConfig config = Helpers.NewFolder();
      string directory = Helpers.TempDir();
      string large = Path.Combine(directory, "b_teil.tap");
      string small = Path.Combine(directory, "A-Teil.TAP");
      string note = Path.Combine(directory, "notiz.txt");
      File.WriteAllBytes(large, new byte[70000]);
      File.WriteAllText(small, "G0 X0");
      File.WriteAllText(note, "kein Programm");

      // As UploadWork: the folder check, then one PUT a file, summing the reported byte counts.
      WebDav.CheckFolder(config);
      long sent = 0;
      foreach (string path in new[] { large, small, note }) {
        WebDav.Upload(config, path, count => sent += count);
      }
      // The sum is 70000 + 5 ("G0 X0") + 13 ("kein Programm"), so Upload sends notiz.txt too and
      // the filtering happens only in the listing.
      Assert.Equal(70000 + 5 + 13, sent);
      File.WriteAllText(small, "G0 X10 Y10");
      WebDav.Upload(config, small, count => {});
      Helpers.Send(config, config.BaseUrl + "Archiv.tap/", "MKCOL");

      var programs = WebDav.ListPrograms(config);
      Assert.Equal(new[] { "A-Teil.TAP", "b_teil.tap" }, programs.Select(program => program.Name));
      // A size of 10 for A-Teil.TAP shows that the second PUT replaced the 5-byte file.
      Assert.Equal(new long[] { 10, 70000 }, programs.Select(program => program.Size));
      Assert.All(programs, program => Assert.True(program.Modified.HasValue));
    }
  }
}

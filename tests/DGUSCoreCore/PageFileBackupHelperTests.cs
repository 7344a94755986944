using System.IO;
using DGUS.Tests.VeldeZaTools;
using DGUSCore.Core;
using Xunit;

namespace DGUS.Tests.DGUSCoreCore
{
    public class PageFileBackupHelperTests
    {
        [Fact]
        public void EmptyPageFileIsRestoredFromItsBackup()
        {
            using (var dir = new TempDir())
            {
                string page = dir.File("1.json");
                // An empty page file counts as unusable, so the backup is read in its place.
                File.WriteAllText(page, "");
                File.WriteAllText(page + ".backup", "{\"Widgets\":[]}");

                Assert.True(PageFileBackupHelper.TryLoadWithBackup(page, out string text));

                Assert.Equal("{\"Widgets\":[]}", text);
                // The backup's text is written back over the page, and the backup is then removed.
                Assert.Equal("{\"Widgets\":[]}", File.ReadAllText(page));
                Assert.False(File.Exists(page + ".backup"));
            }
        }

        [Fact]
        public void MissingFileComesBackFromBackupAndFailsWithoutAUsableOne()
        {
            using (var dir = new TempDir())
            {
                // Missing, with a backup: the backup is copied back and read.
                string page = dir.File("2.json");
                File.WriteAllText(page + ".backup", "{}");
                Assert.True(PageFileBackupHelper.TryLoadWithBackup(page, out string text));
                Assert.Equal("{}", text);
                Assert.True(File.Exists(page));

                // Missing, without a backup.
                Assert.False(PageFileBackupHelper.TryLoadWithBackup(dir.File("3.json"), out text));
                // On failure text is null, never an empty string.
                Assert.Null(text);

                // Blank, with a blank backup: fails, and the backup is dropped all the same.
                string blank = dir.File("4.json");
                // Whitespace only counts as blank, the same as an empty file.
                File.WriteAllText(blank, "  \n");
                File.WriteAllText(blank + ".backup", "");
                Assert.False(PageFileBackupHelper.TryLoadWithBackup(blank, out text));
                Assert.Null(text);
                Assert.False(File.Exists(blank + ".backup"));
            }
        }
    }
}

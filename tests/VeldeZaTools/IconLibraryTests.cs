/*
 * Checks how font files are looked up by id under the project folder's Fonts subfolder. The number
 * before the underscore must match the id as a whole number. With no extension given, id 3
 * resolves to its .DZK file, and a missing id yields null.
 */
using System.IO;
using DGUSIconLibrary;
using DGUSUtility.Common;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    /// <summary>
    /// GlobalParameters.SetParam changes process-wide state, so this class shares the serial
    /// collection with other tests that set the project folder.
    /// </summary>
    [Collection("GlobalParameters")]
    public class IconLibraryTests
    {
        [Fact]
        public void FontFileIsFoundByTheWholeNumberBeforeItsName()
        {
            using (var dir = new TempDir())
            {
                string fonts = Path.Combine(dir.Path, "Fonts");
                Directory.CreateDirectory(fonts);
                // 30_Big.HZK makes sure id 3 does not match a name that merely starts with the
                // digit 3. 3_notes.txt and 3_Song.GTF compete with 3_Song.DZK.
                foreach (string name in new[] { "30_Big.HZK", "3_Song.GTF", "3_Song.DZK", "3_notes.txt", "4_Kai.bin" })
                {
                    File.WriteAllBytes(Path.Combine(fonts, name), new byte[1]);
                }
                // The lookup resolves against ProjectDir, so this must be set before any
                // GetFontFilePathById call.
                GlobalParameters.SetParam(GlobalParamType.ProjectDir, dir.Path);

                Assert.Equal(Path.Combine(fonts, "3_Song.DZK"), IconLibrary.GetFontFilePathById(3));
                Assert.Equal(Path.Combine(fonts, "3_Song.GTF"), IconLibrary.GetFontFilePathById(3, "GTF"));
                Assert.Equal(Path.Combine(fonts, "30_Big.HZK"), IconLibrary.GetFontFilePathById(30));
                Assert.Equal(Path.Combine(fonts, "4_Kai.bin"), IconLibrary.GetFontFilePathById(4));
                Assert.Null(IconLibrary.GetFontFilePathById(5));
            }
        }
    }
}

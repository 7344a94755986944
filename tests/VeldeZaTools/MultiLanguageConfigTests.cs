/*
 * Writes a Language.json into the project's Language folder and checks what MultiLanguageConfig
 * reads back. It checks the language count and the merged text property per language. It also
 * checks the grid row built from a widget. Stored entries override the widget's text and colour,
 * while empty font and size fall back to the widget.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DGUSUtility.Common;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    [Collection("GlobalParameters")]
    public class MultiLanguageConfigTests
    {
        [Fact]
        public void StoredTextOverridesTheBaseAndInheritsWhatItLeavesEmpty()
        {
            using (var dir = new TempDir())
            {
                // The file as SaveConfig writes it; state value 0 in the file means state 1.
                string project = dir.File("proj");
                // The config finds Language\Language.json under this project folder, so the folder
                // is set before the config is created.
                GlobalParameters.SetParam(GlobalParamType.ProjectDir, project);
                string folder = project + "\\Language\\";
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "Language.json"),
                    "{ \"Language\": [1, 2], \"Box\": [ { \"Line_Num\": 5, \"StateValue\": 0, \"Col_Num\": 1," +
                    " \"Text\": \"Hello\", \"Font\": \"\", \"Size\": -1, \"Color\": 31 } ] }");
                var config = new MultiLanguageConfig();
                var widget = new DWidgetTextInfo
                {
                    Font_ID = "0", Font_Hor = 16, Color = 0xF800, Line_Num = 5,
                    States = new List<DTextStateInfo> { new DTextStateInfo { Value = 1, Text = " 你好 " } },
                };

                // The Language array [1, 2] gives two languages.
                Assert.Equal(2, config.GetLanguageCount());

                // Language 1 has the stored entry: text and colour 31 come from it. Font "" and
                // size -1 inherit "0" and Font_Hor 16 from the widget.
                TextProperty other = config.GetTextProperty(5, 1, 1, () => widget);
                Assert.Equal(("Hello", "0", 16, 31), (other.Text, other.Font, other.Size, other.Color));

                // Language 0 has no stored entry, so every field comes from the widget. The text "
                // 你好 " comes back trimmed.
                TextProperty missing = config.GetTextProperty(5, 1, 0, () => widget);
                Assert.Equal(("你好", "0", 16, 0xF800), (missing.Text, missing.Font, missing.Size, missing.Color));

                // The grid keeps the stored entry in its own language column (grid column 3),
                // with an empty column for the first extra language.
                LanguageItem item = Assert.Single(config.LoadData(new[] { widget }).LanguageData);
                // The first cell labels the row as line-state "5-1", followed by the base text.
                Assert.Equal(new[] { "5-1", "你好", "", "Hello" }, item.TextProperties.Select(p => p.Text));
            }
        }
    }
}

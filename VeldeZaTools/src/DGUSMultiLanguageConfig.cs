/*
 * Reads and writes per-language text overrides for display text widgets, kept in Language.json
 * under the workspace's Language folder. The file holds the selected language list and a flat list
 * of BoxItem overrides, each keyed by line number, state value and 0-based language column. In an
 * override, an empty Font or a Size or Color of -1 means the value comes from the widget's own
 * text. LoadData expands widgets into grid rows: column 0 is an id, column 1 the base text and
 * column 2 onward one column per language. SaveConfig folds such rows back into BoxItems. Every
 * public call rereads the file through LoadConfig, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using DGUSUtility.Common;
using Newtonsoft.Json;

namespace VeldeZa.Tools
{
    public class MultiLanguageConfig
    {
        /// <summary>
        /// The field initializer runs once when the instance is created, so a workspace path
        /// changed afterwards is only seen by new instances.
        /// </summary>
        private readonly string _filePath = Path.Combine(GlobalParameters.GetParam(GlobalParamType.WorkspacePath, "") + "\\Language\\", "Language.json");

        /// <summary>
        /// A missing or unparsable file yields an empty config and therefore 0, and so does a null
        /// Language array in the JSON.
        /// </summary>
        public int GetLanguageCount()
        {
            var config = LoadConfig();
            return config.Language?.Length ?? 0;
        }

        /// <summary>
        /// Resolves the text, font, size and color that one widget state should show in one
        /// language. The widget returned by the delegate is modified in place: a null States list
        /// is replaced, and an empty one gets a single state with Value 1, so later calls see that
        /// seeded state. A state value the widget lacks returns an empty TextProperty rather than
        /// null. A negative languageIndex, or no matching override, returns the widget's own
        /// values.
        /// </summary>
        public TextProperty GetTextProperty(ushort lineNum, ushort stateValue, int languageIndex,
                                           Func<DWidgetTextInfo> getWidgetConfig)
        {
            var widgetConfig = getWidgetConfig.Invoke();

            if (widgetConfig == null)
            {
                return null;
            }

            if (widgetConfig.States == null)
            {
                widgetConfig.States = new List<DTextStateInfo>();
            }

            if (widgetConfig.States.Count == 0)
            {
                // Example: lineNum 3, stateValue 1 and an empty Text seed the state {Value 1, Text
                // "Line3-State1"}.
                var text = !string.IsNullOrEmpty(widgetConfig.Text) ? widgetConfig.Text : $"Line{lineNum}-State{stateValue}";
                widgetConfig.States.Add(new DTextStateInfo { Value = 1, Text = text });
            }

            var chineseState = widgetConfig.States.FirstOrDefault(s => s.Value == stateValue);  //判断当前 idx 范围内是否有对应的 Value（状态值），如果有就直接拿相关信息返回
            if (chineseState == null)
            {
                return new TextProperty();
            }

            var chineseProp = new TextProperty
            {
                Text = chineseState.Text?.Trim() ?? "",
                Font = widgetConfig.Font_ID ?? "",
                Size = widgetConfig.Font_Hor,
                Color = widgetConfig.Color
            };

            if (languageIndex < 0)
            {
                return chineseProp;
            }

            var languageConfig = LoadConfig();
            // languageIndex is compared with the stored ColumnNumber, which ConvertToBoxItems
            // writes as grid column minus 2, so index 0 is the first language after the base text.
            // If several entries match, the first one in file order wins.
            var boxItem = languageConfig.Box.FirstOrDefault(b =>
                b.LineNumber == lineNum &&
                b.StateValue == stateValue &&
                b.ColumnNumber == languageIndex);

            if (boxItem == null)
            {
                return chineseProp;
            }

            // Text is used even when it is empty; only the formatting falls back. Example: an
            // override with Font "", Size -1 and Color 31 returns the base font and base size with
            // color 31.
            return new TextProperty
            {
                Text = boxItem.Text,
                Font = boxItem.Font != "" ? boxItem.Font : chineseProp.Font,
                Size = boxItem.Size != -1 ? boxItem.Size : chineseProp.Size,
                Color = boxItem.Color != -1 ? boxItem.Color : chineseProp.Color
            };
        }

        private TextProperty MergeProperties(BoxItem boxItem, TextProperty chineseProp)
        {
            if (boxItem == null)
            {
                return new TextProperty
                {
                    Text = "",
                    Font = chineseProp.Font,
                    Size = chineseProp.Size,
                    Color = chineseProp.Color
                };
            }

            return new TextProperty
            {
                Text = boxItem.Text,
                Font = boxItem.Font != "" ? boxItem.Font : chineseProp.Font,
                Size = boxItem.Size != -1 ? boxItem.Size : chineseProp.Size,
                Color = boxItem.Color != -1 ? boxItem.Color : chineseProp.Color
            };
        }

        /// <summary>
        /// 載入原始數據并返回配置
        /// </summary>
        public (List<LanguageItem> LanguageData, LanguageConfig Config) LoadData(IEnumerable<DWidgetTextInfo> widgetInfos)
        {
            // Yields one LanguageItem per state of each widget, in widget order and then state
            // order. It also returns the loaded config so the caller gets the stored language
            // selection.
            var languageData = new List<LanguageItem>();
            LanguageConfig config = LoadConfig();

            // 預先建立Box查找表
            var boxLookup = config.Box
                .ToLookup(b => (b.LineNumber, b.StateValue));

            foreach (var widget in widgetInfos)
            {
                // Several states with the same value in one widget each get their own row, and
                // they share the same overrides because the lookup key is only line and state
                // value.
                foreach (var state in widget.States)  //遍历基础控件的states属性
                {
                    var item = ConvertToLanguageItem(widget, state, boxLookup);
                    languageData.Add(item);
                }
            }

            return (languageData, config);
        }

        /// <summary>
        /// Replaces the whole file: Language becomes the current selections and Box is rebuilt from
        /// the given rows, so overrides for rows not in languageData are dropped. On any failure
        /// the error is shown in a message box and then rethrown to the caller.
        /// </summary>
        public void SaveConfig(ObservableCollection<LanguageItem> languageData,
                     ObservableCollection<int> currentSelections)
        {
            try
            {
                var config = new LanguageConfig
                {
                    Language = currentSelections.ToArray(),
                    Box = ConvertToBoxItems(languageData)  // 只存ColIndex 1以后的數據
                };

                SaveConfig(config);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"SaveConfig error: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Each stored field is either a changed value or its inherit marker (Font "", Size or
        /// Color -1), which GetTextProperty and ConvertToLanguageItem turn back into the base
        /// values. Rows with fewer than three columns contribute nothing.
        /// </summary>
        private List<BoxItem> ConvertToBoxItems(IEnumerable<LanguageItem> source)
        {
            var boxItems = new List<BoxItem>();

            foreach (var item in source)
            {
                // 從ColumnIndex 2開始（0:編號, 1:中文, 2+:其他語言）
                for (int i = 2; i < item.TextProperties.Count; i++)
                {
                    var currentProp = item.TextProperties[i];
                    var baseProp = item.TextProperties[1]; // 取中文作為基準

                    // 屬性與基準不同或文本非空時才保存
                    if (!PropertiesEqual(currentProp, baseProp) ||
                        !string.IsNullOrWhiteSpace(currentProp.Text))
                    {
                        // A column is kept when its formatting differs from the base or its text
                        // is not blank. Example: grid column 2 with text "Hello" and base
                        // formatting becomes ColumnNumber 0, Font "", Size -1, Color -1. Grid
                        // column 3 with blank text and base formatting is not stored.
                        boxItems.Add(new BoxItem
                        {
                            LineNumber = item.Line_Num,
                            StateValue = item.StateValue,
                            ColumnNumber = i - 2, // 從0開始的列號（對應語言索引）
                            Text = currentProp.Text,
                            Font = currentProp.Font != baseProp.Font ? currentProp.Font : "",
                            Size = currentProp.Size != baseProp.Size ? currentProp.Size : -1,
                            Color = currentProp.Color != baseProp.Color ? currentProp.Color : -1
                        });
                    }
                }
            }

            return boxItems;
        }

        private TextProperty CreateTextPropertyFromConfig(BoxItem config, TextProperty chineseProp)
        {
            return new TextProperty
            {
                Text = config.Text ?? "",
                Font = ValidateProperty(config.Font, chineseProp.Font),
                Size = ValidateProperty(config.Size, chineseProp.Size),
                Color = ValidateProperty(config.Color, chineseProp.Color)
            };
        }

        private string ValidateProperty(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        private int ValidateProperty(int value, int defaultValue)
        {
            return value < 0 ? defaultValue : value;
        }

        /// <summary>
        /// Compares formatting only and ignores the text; fonts are compared with ordinal string
        /// equality.
        /// </summary>
        private bool PropertiesEqual(TextProperty a, TextProperty b)
        {
            return a.Font == b.Font &&
                   a.Size == b.Size &&
                   a.Color == b.Color;
        }

        /// <summary>
        /// A missing file, or any read or parse exception, yields a fresh empty config, so read
        /// errors do not reach callers. Entries with StateValue 0 are raised to 1 in memory only;
        /// the file itself changes only on the next save.
        /// </summary>
        private LanguageConfig LoadConfig()
        {
            if (!File.Exists(_filePath))
            {
                return new LanguageConfig();
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                var config = JsonConvert.DeserializeObject<LanguageConfig>(json);
                if (config.Box != null && config.Box.Any(b => b.StateValue == 0))
                {
                    foreach (var item in config.Box)
                    {
                        if(item.StateValue == 0)
                        {
                            item.StateValue += 1;
                        }
                    }
                }
                return config;
            }
            catch (Exception)
            {
                return new LanguageConfig();
            }
        }

        /// <summary>
        /// Creates the Language folder if it is absent and overwrites the whole file with indented
        /// JSON.
        /// </summary>
        private void SaveConfig(LanguageConfig config)
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonConvert.SerializeObject(config, Formatting.Indented);
            File.WriteAllText(_filePath, json);
        }

        /// <summary>
        /// Stored columns are sorted, and a gap in column numbers is filled with a default column.
        /// </summary>
        private LanguageItem ConvertToLanguageItem(DWidgetTextInfo widget, 
                                                   DTextStateInfo state, 
                                                   ILookup<(ushort, ushort), BoxItem> boxLookup)
        {
            var item = new LanguageItem
            {
                Line_Num = widget.Line_Num,
                StateValue = state.Value
            };

            // 創建中文屬性
            var chineseProp = new TextProperty
            {
                Text = state.Text?.Trim() ?? "",
                Font = widget.Font_ID ?? "",
                Size = widget.Font_Hor,
                Color = widget.Color
            };

            // 獲取該狀態在所有語言的Box數據
            var langBoxes = boxLookup[(widget.Line_Num, state.Value)]
                .OrderBy(c => c.ColumnNumber)
                .ToList();

            // 初始列：[0]編號, [1]中文
            var props = new List<TextProperty>
            {
                new TextProperty { Text = $"{item.Line_Num}-{state.Value}" },
                chineseProp
            };

            // 添加其他語言屬性
            foreach (var langBox in langBoxes)
            {
                // Language column N belongs at list index N + 2, so any missing columns below it
                // are padded with blank entries that carry the base formatting. Example: stored
                // columns 0 and 2 give [id, base, col 0, blank, col 2]. Two entries with the same
                // column number are both appended, which shifts the second one and all later ones
                // one column to the right.
                while (props.Count < langBox.ColumnNumber + 2)
                {
                    props.Add(CreateDefaultProperty(chineseProp));
                }
                props.Add(new TextProperty
                {
                    Text = langBox.Text,
                    Font = langBox.Font != "" ? langBox.Font : chineseProp.Font,
                    Size = langBox.Size != -1 ? langBox.Size : chineseProp.Size,
                    Color = langBox.Color != -1 ? langBox.Color : chineseProp.Color
                });
            }

            item.UpdateProperties(props);
            return item;
        }

        private TextProperty CreateDefaultProperty(TextProperty chineseProp)
        {
            return new TextProperty
            {
                Text = "",
                Font = chineseProp.Font,
                Size = chineseProp.Size,
                Color = chineseProp.Color
            };
        }
    }

    /// <summary>
    /// Root object of Language.json; both properties start non-null, so a newly created config
    /// serializes as an empty array and an empty list.
    /// </summary>
    public class LanguageConfig
    {
        [JsonProperty("Language")]
        public int[] Language { get; set; } = Array.Empty<int>();

        [JsonProperty("Box")]
        public List<BoxItem> Box { get; set; } = new List<BoxItem>();
    }

    /// <summary>
    /// One override for a single line, state and language column, serialized under the names
    /// Line_Num and Col_Num. Size and Color have no initializer, so an entry without them
    /// deserializes to 0, and 0 is then used as a real value rather than as the -1 inherit marker.
    /// </summary>
    public class BoxItem
    {
        [JsonProperty("Line_Num")]
        public ushort LineNumber { get; set; }

        [JsonProperty("StateValue")]
        public ushort StateValue { get; set; }

        [JsonProperty("Col_Num")]
        public int ColumnNumber { get; set; }

        [JsonProperty("Text")]
        public string Text { get; set; } = "";

        [JsonProperty("Font")]
        public string Font { get; set; } = "";

        [JsonProperty("Size")]
        public int Size { get; set; }

        [JsonProperty("Color")]
        public int Color { get; set; }
    }

    public class DTextStateInfo
    {
        public ushort Value { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Font_Hor becomes the text size and Color the color in every TextProperty built from a
    /// widget; States starts as an empty list.
    /// </summary>
    public class DWidgetTextInfo
    {
        public string Text { get; set; }
        public string Font_ID { get; set; }
        public ushort Font_Hor { get; set; }
        public ushort Color { get; set; }
        public ushort Line_Num { get; set; }
        public List<DTextStateInfo> States { get; set; } = new List<DTextStateInfo>();
    }
}

using System.Collections.Generic;
using Newtonsoft.Json;

namespace VeldeZa.Tools
{
    /// <summary>
    /// One row of the multi-language table: a widget state, identified by the widget's line
    /// number and the state value, with one TextProperty per column (0 the "line-state" label,
    /// 1 the base text, 2 and up the extra languages).
    /// </summary>
    public class LanguageItem
    {
        [JsonProperty("Line_Num")]
        public ushort Line_Num { get; set; }

        [JsonProperty("StateValue")]
        public ushort StateValue { get; set; }

        [JsonProperty("TextProperties")]
        public List<TextProperty> TextProperties { get; } = new List<TextProperty>();

        /// <summary>
        /// Replaces all columns with the given properties, in order.
        /// </summary>
        public void UpdateProperties(List<TextProperty> properties)
        {
            TextProperties.Clear();
            TextProperties.AddRange(properties);
        }
    }
}

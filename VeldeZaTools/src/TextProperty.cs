using Newtonsoft.Json;

namespace VeldeZa.Tools
{
    /// <summary>
    /// The text of one widget state in one language, with the font, size and colour it is drawn
    /// in; one cell of a MultiLanguageConfig row.
    /// </summary>
    public class TextProperty
    {
        [JsonProperty("Text")]
        public string Text { get; set; } = "";

        /// <summary>
        /// Font family name, as the widget stores it in Font_ID.
        /// </summary>
        [JsonProperty("Font")]
        public string Font { get; set; } = "";

        [JsonProperty("Size")]
        public int Size { get; set; }

        /// <summary>
        /// RGB565 colour.
        /// </summary>
        [JsonProperty("Color")]
        public int Color { get; set; }
    }
}

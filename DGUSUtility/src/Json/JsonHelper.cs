using System.IO;
using Newtonsoft.Json.Linq;

namespace DGUSUtility.Json
{
    /// <summary>
    /// Parses a JSON object from a file or a text. Valid is false when the file is missing or the
    /// text is not a JSON object; Root is then null.
    /// </summary>
    public class JsonHelper
    {
        public JObject Root { get; private set; }

        public bool Valid => Root != null;

        public void InitFromFile(string path)
        {
            Root = null;
            if (!File.Exists(path))
            {
                return;
            }
            InitFromText(File.ReadAllText(path));
        }

        public void InitFromText(string text)
        {
            try
            {
                Root = JObject.Parse(text);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                Root = null;
            }
        }
    }
}

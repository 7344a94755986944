using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VeldeZa.Tools
{
    /// <summary>
    /// The one input session shared by the keyboard entry widget, the keyboard preview and the
    /// typed-text display: it holds the text being typed, the cursor, the pinyin being composed
    /// with its candidates, and the display settings of the entry that started the session.
    /// Key presses come in as key codes; the result leaves through Handlers.
    /// </summary>
    public class KeyboardInputController
    {
        // Key codes 0x00 to 0xEF type the character with that code; the codes from 0xF0 up are
        // commands, following the panel's text-input keyboard convention, and the ones not listed
        // here do nothing. Shift toggles upper case for the letters typed after it.
        private const byte KeyCancel = 0xF0;
        private const byte KeyEnter = 0xF1;
        private const byte KeyBackspace = 0xF2;
        private const byte KeyClear = 0xF3;
        private const byte KeyShift = 0xF4;
        private const byte KeyLeft = 0xF7;
        private const byte KeyRight = 0xF8;

        /// <summary>
        /// Candidates are shown and clicked in pages of this many words.
        /// </summary>
        private const int CandidatePageSize = 8;

        private static readonly string[][] PinyinTable = LoadPinyinTable();

        private static readonly KeyboardInputController Instance = new KeyboardInputController();

        private readonly List<char> text = new List<char>();
        private int cursor;
        private bool capsLock;
        private string pinyin = "";
        private List<string> candidates = new List<string>();
        private int candidatePage;

        public event EventHandler<KeyboardInputEventArgs> Handlers;

        private KeyboardInputController()
        {
        }

        public static KeyboardInputController GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// True from Start until the session ends with enter, cancel or Reset.
        /// </summary>
        public bool IsStart { get; private set; }

        /// <summary>
        /// 0 numeric, 1 text, 2 text with pinyin composition.
        /// </summary>
        public int Input_Type { get; set; }
        public int NUM_I { get; set; }
        public int NUM_F { get; set; }
        /// <summary>
        /// Most characters the text may hold; 0 puts no limit on it.
        /// </summary>
        public int Len_Text { get; set; }
        public int Limits_En { get; set; }
        public int V_Min { get; set; }
        public int V_Max { get; set; }
        public int KB_Source { get; set; }
        public ushort Scan_Mode { get; set; }
        public ushort Display_Mode { get; set; }
        /// <summary>
        /// 0 for single-byte text; any other value means two bytes per character, which doubles
        /// Pos.
        /// </summary>
        public ushort EncodeMode { get; set; }
        public int Font_ID { get; set; }
        public int Font_Hor { get; set; }
        public ushort Font_Ver { get; set; }
        /// <summary>
        /// Text colour, RGB565.
        /// </summary>
        public ushort Color1 { get; set; }
        /// <summary>
        /// Cursor colour.
        /// </summary>
        public ushort Color2 { get; set; }

        /// <summary>
        /// Text area and pinyin area, as fractions of the screen size.
        /// </summary>
        public double Scan0_Area_XS { get; set; }
        public double Scan0_Area_YS { get; set; }
        public double Scan0_Area_XE { get; set; }
        public double Scan0_Area_YE { get; set; }
        public double Scan1_Area_XS { get; set; }
        public double Scan1_Area_YS { get; set; }

        /// <summary>
        /// Cursor position in the text: in characters when EncodeMode is 0, otherwise in bytes at
        /// two per character.
        /// </summary>
        public int Pos
        {
            get { return EncodeMode == 0 ? cursor : cursor * 2; }
        }

        /// <summary>
        /// Begins a session with the given text and the cursor after it. The settings must be set
        /// before this call.
        /// </summary>
        public void Start(string defaultText)
        {
            ClearInput();
            capsLock = false;
            if (!string.IsNullOrEmpty(defaultText))
            {
                text.AddRange(defaultText);
            }
            cursor = text.Count;
            IsStart = true;
            Notify(KeyboardInputEventArgs.EventType.InputRefreshResult);
        }

        /// <summary>
        /// Empties the text and ends the session without raising any event, so it can be called
        /// from an event handler.
        /// </summary>
        public void Reset()
        {
            ClearInput();
            capsLock = false;
            IsStart = false;
        }

        /// <summary>
        /// A key value sent by a touch key; only values that fit in one key code are taken.
        /// </summary>
        public void InputIntKey(int key)
        {
            if (key < 0 || key > 0xFF)
            {
                return;
            }
            InputKey((byte)key);
        }

        /// <summary>
        /// Applies one key code. Typing and editing work with or without a session, so a keyboard
        /// page can be tried on its own; enter and cancel end a running session only.
        /// </summary>
        public void InputKey(byte key)
        {
            switch (key)
            {
                case KeyEnter:
                    if (IsStart)
                    {
                        // Letters still being composed are kept as typed.
                        if (pinyin.Length > 0)
                        {
                            InsertText(pinyin);
                            ClearPinyin();
                        }
                        IsStart = false;
                        Notify(KeyboardInputEventArgs.EventType.InputSuccessResult);
                    }
                    return;
                case KeyCancel:
                    if (IsStart)
                    {
                        IsStart = false;
                        Notify(KeyboardInputEventArgs.EventType.InputCancelResult);
                    }
                    return;
                case KeyBackspace:
                    if (pinyin.Length > 0)
                    {
                        SetPinyin(pinyin.Substring(0, pinyin.Length - 1));
                    }
                    else if (cursor > 0)
                    {
                        cursor--;
                        text.RemoveAt(cursor);
                    }
                    else
                    {
                        return;
                    }
                    break;
                case KeyClear:
                    ClearInput();
                    break;
                case KeyShift:
                    capsLock = !capsLock;
                    return;
                case KeyLeft:
                    if (pinyin.Length > 0)
                    {
                        // While composing, left and right page through the candidates.
                        if (candidatePage == 0)
                        {
                            return;
                        }
                        candidatePage--;
                    }
                    else if (cursor > 0)
                    {
                        cursor--;
                    }
                    else
                    {
                        return;
                    }
                    break;
                case KeyRight:
                    if (pinyin.Length > 0)
                    {
                        if ((candidatePage + 1) * CandidatePageSize >= candidates.Count)
                        {
                            return;
                        }
                        candidatePage++;
                    }
                    else if (cursor < text.Count)
                    {
                        cursor++;
                    }
                    else
                    {
                        return;
                    }
                    break;
                default:
                    if (key >= 0xF0 || !TypeCharacter((char)key))
                    {
                        return;
                    }
                    break;
            }
            Notify(KeyboardInputEventArgs.EventType.InputRefreshResult);
        }

        public string GetString()
        {
            return new string(text.ToArray());
        }

        /// <summary>
        /// The text as key codes, in a new list the caller may change. A character wider than one
        /// byte has no key code and is left out.
        /// </summary>
        public List<byte> GetKeys()
        {
            List<byte> keys = new List<byte>();
            foreach (char c in text)
            {
                if (c <= 0xFF)
                {
                    keys.Add((byte)c);
                }
            }
            return keys;
        }

        /// <summary>
        /// True while pinyin letters are being composed.
        /// </summary>
        public bool IsPinyinMode()
        {
            return pinyin.Length > 0;
        }

        public string GetPinyinString()
        {
            return pinyin;
        }

        /// <summary>
        /// The candidates of the current page, at most eight.
        /// </summary>
        public List<string> GetCandidates()
        {
            int start = candidatePage * CandidatePageSize;
            int count = Math.Min(CandidatePageSize, candidates.Count - start);
            if (count <= 0)
            {
                return new List<string>();
            }
            return candidates.GetRange(start, count);
        }

        public int GetCandidatePage()
        {
            return candidatePage;
        }

        /// <summary>
        /// Types the candidate at an index counted across all pages and ends the composition. An
        /// index outside the candidates does nothing.
        /// </summary>
        public void SelectCandidateAt(int index)
        {
            if (index < 0 || index >= candidates.Count)
            {
                return;
            }
            InsertText(candidates[index]);
            ClearPinyin();
            Notify(KeyboardInputEventArgs.EventType.InputRefreshResult);
        }

        /// <summary>
        /// Types one character: into the pinyin when composing lower-case letters in pinyin input,
        /// otherwise into the text at the cursor. Returns false when the character is refused.
        /// </summary>
        private bool TypeCharacter(char c)
        {
            if (capsLock && char.IsLetter(c))
            {
                c = char.IsUpper(c) ? char.ToLowerInvariant(c) : char.ToUpperInvariant(c);
            }

            if (Input_Type == 2 && c >= 'a' && c <= 'z')
            {
                SetPinyin(pinyin + c);
                return true;
            }

            if (Input_Type == 0 && !IsNumericCharAllowed(c))
            {
                return false;
            }

            if (Len_Text > 0 && text.Count >= Len_Text)
            {
                return false;
            }
            text.Insert(cursor, c);
            cursor++;
            return true;
        }

        /// <summary>
        /// Numeric input takes digits, one decimal point, and a minus sign in front only.
        /// </summary>
        private bool IsNumericCharAllowed(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return !(cursor == 0 && text.Count > 0 && text[0] == '-');
            }
            if (c == '.')
            {
                return !text.Contains('.');
            }
            if (c == '-')
            {
                return cursor == 0 && !text.Contains('-');
            }
            return false;
        }

        /// <summary>
        /// Inserts at the cursor as much of the string as the length limit leaves room for.
        /// </summary>
        private void InsertText(string s)
        {
            foreach (char c in s)
            {
                if (Len_Text > 0 && text.Count >= Len_Text)
                {
                    break;
                }
                text.Insert(cursor, c);
                cursor++;
            }
        }

        private void SetPinyin(string value)
        {
            pinyin = value;
            candidates = LookupCandidates(value);
            candidatePage = 0;
        }

        /// <summary>
        /// The characters of the syllables that begin with the letters, each once, in table order:
        /// the exact syllable begins every other match, so its characters come first.
        /// </summary>
        private static List<string> LookupCandidates(string letters)
        {
            List<string> result = new List<string>();
            if (letters.Length > 0)
            {
                HashSet<char> seen = new HashSet<char>();
                foreach (string[] entry in PinyinTable.Where(e => e[0].StartsWith(letters, StringComparison.Ordinal)))
                {
                    foreach (char c in entry[1])
                    {
                        if (seen.Add(c))
                        {
                            result.Add(c.ToString());
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The embedded table Resources/Pinyin.txt, one line per syllable in syllable order: the
        /// syllable, a space, then its GB2312 characters, most common first.
        /// </summary>
        private static string[][] LoadPinyinTable()
        {
            using (Stream stream = typeof(KeyboardInputController).Assembly.GetManifestResourceStream("VeldeZa.Tools.Resources.Pinyin.txt"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(' ')).ToArray();
            }
        }

        private void ClearPinyin()
        {
            SetPinyin("");
        }

        private void ClearInput()
        {
            text.Clear();
            cursor = 0;
            ClearPinyin();
        }

        private void Notify(KeyboardInputEventArgs.EventType type)
        {
            if (Handlers != null)
            {
                Handlers(this, new KeyboardInputEventArgs((int)type));
            }
        }
    }
}

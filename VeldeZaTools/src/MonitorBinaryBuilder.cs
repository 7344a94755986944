using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using DGUSUtility.Common;
using static DGUSUtility.Tools.ByteArrayHelper;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Builds Configs/MonitorConfig.bin from the monitor JSON files of the eight databases and
    /// copies its database blocks into the variable-init image.
    ///
    /// MonitorConfig.bin is eight 2048-byte blocks, database index 0 first. Block i is copied
    /// unchanged to byte offset 0x18700 + i × 0x800 of the image.
    ///
    /// Block layout (big-endian, the unused rest of the block is zero):
    /// [0-1]   number of rules (WORD)
    /// [2-3]   number of texts (WORD)
    /// [4-5]   TextLength, bytes per text (WORD)
    /// [6-]    rules in list order, 34 bytes each:
    ///   [0]     DataType (BYTE)
    ///   [1]     MonitorType (BYTE)
    ///   [2-3]   MonitorVP (WORD)
    ///   [4-5]   ID (WORD)
    ///   [6-7]   Reserved (WORD)
    ///   [8-11]  LastValueSave (DWORD)
    ///   [12-15] LastValueLeft (DWORD)
    ///   [16-19] LastValueRight (DWORD)
    ///   [20-23] ValueLeft (DWORD)
    ///   [24-27] ValueRight (DWORD)
    ///   [28-31] StartTime (DWORD)
    ///   [32]    EncodingMethod (BYTE)
    ///   [33]    padding to a whole word
    /// then the texts in list order, each Value (WORD) followed by the text in GBK, zero-padded
    /// to TextLength bytes and then to a whole word.
    /// </summary>
    public class MonitorBinaryBuilder
    {
        private const int DatabaseCount = 8;
        private const int DatabaseBlockSize = 2048;

        /// <summary>
        /// Byte offset of database 0's block in the configuration area of the image, the first
        /// round offset after the 32-byte PLC mapping block at 0x18680. As with the other blocks of
        /// that area, the offset advances by the size of a block in bytes; the image is written by
        /// word address, half the byte offset.
        /// </summary>
        private const int VariableInitBaseAddress = 0x18700;

        private const int HeaderSize = 6;
        private const int RuleSize = 34;

        /// <summary>
        /// Contents of the loaded MonitorConfig.bin; null until LoadFromFile succeeds.
        /// </summary>
        private byte[] Data;

        /// <summary>
        /// Reads &lt;name&gt;_&lt;id&gt;.json beside monitorConfigPath for each database id (1 to 8,
        /// stored in block id − 1) and saves the blocks to monitorConfigPath. Missing JSON files
        /// leave their block empty. Returns 0 when the file was saved, and -1 when no JSON file
        /// was found or a database does not fit in its block; the existing file is then left
        /// unchanged.
        /// </summary>
        public int GenerateBinaryFromJsonFiles(string monitorConfigPath, List<int> databaseIds)
        {
            byte[] data = new byte[DatabaseCount * DatabaseBlockSize];
            int loadedCount = 0;

            foreach (int databaseId in databaseIds)
            {
                string jsonPath = GetJsonPath(monitorConfigPath, databaseId);
                if (!File.Exists(jsonPath))
                {
                    continue;
                }

                MonitorConfigJson config = JsonConvert.DeserializeObject<MonitorConfigJson>(File.ReadAllText(jsonPath));
                if (config == null)
                {
                    continue;
                }

                byte[] block = BuildDatabaseBlock(config);
                if (block.Length > DatabaseBlockSize)
                {
                    Logger.Error($"Monitor database {databaseId} needs {block.Length} bytes, more than the {DatabaseBlockSize} bytes available. {jsonPath}");
                    return -1;
                }

                Array.Copy(block, 0, data, (databaseId - 1) * DatabaseBlockSize, block.Length);
                loadedCount++;
            }

            if (loadedCount == 0)
            {
                return -1;
            }

            string directory = Path.GetDirectoryName(monitorConfigPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllBytes(monitorConfigPath, data);

            Logger.Info($"Monitor configuration of {loadedCount} databases saved: {monitorConfigPath}");
            return 0;
        }

        /// <summary>
        /// Loads a MonitorConfig.bin. Returns 0 on success and -1 when the file does not have the
        /// size of eight blocks; read errors throw.
        /// </summary>
        public int LoadFromFile(string path)
        {
            byte[] content = File.ReadAllBytes(path);
            if (content.Length != DatabaseCount * DatabaseBlockSize)
            {
                Logger.Error($"Monitor configuration file has {content.Length} bytes, expected {DatabaseCount * DatabaseBlockSize}. {path}");
                return -1;
            }

            Data = content;
            return 0;
        }

        /// <summary>
        /// Copies the loaded block of databaseId (0 to 7) into the image. Returns 0 on success and
        /// -1 when nothing is loaded or the database does not exist.
        /// </summary>
        public int WriteToVariableInitFile(VariableInitFileBuilder builder, int databaseId)
        {
            if (Data == null || databaseId < 0 || databaseId >= DatabaseCount)
            {
                return -1;
            }

            byte[] block = new byte[DatabaseBlockSize];
            Array.Copy(Data, databaseId * DatabaseBlockSize, block, 0, DatabaseBlockSize);

            builder.WriteArray((VariableInitBaseAddress + databaseId * DatabaseBlockSize) / 2, ref block);
            return 0;
        }

        /// <summary>
        /// Example: Configs\MonitorConfig.bin and id 3 give Configs\MonitorConfig_3.json.
        /// </summary>
        private static string GetJsonPath(string monitorConfigPath, int databaseId)
        {
            string directory = Path.GetDirectoryName(monitorConfigPath) ?? string.Empty;
            return Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(monitorConfigPath)}_{databaseId}.json");
        }

        private static byte[] BuildDatabaseBlock(MonitorConfigJson config)
        {
            List<MonitorSettingJson> settings = config.Settings ?? new List<MonitorSettingJson>();
            List<AlarmTextItemJson> texts = config.Texts ?? new List<AlarmTextItemJson>();

            // An odd TextLength is rounded up so that every text entry starts on a word.
            int textFieldSize = (config.TextLength + 1) & ~1;
            int textEntrySize = 2 + textFieldSize;

            byte[] block = new byte[HeaderSize + settings.Count * RuleSize + texts.Count * textEntrySize];
            WriteUInt16(ref block, 0, (ushort)settings.Count);
            WriteUInt16(ref block, 2, (ushort)texts.Count);
            WriteUInt16(ref block, 4, (ushort)config.TextLength);

            int offset = HeaderSize;
            foreach (MonitorSettingJson setting in settings)
            {
                WriteByte(ref block, offset, setting.DataType);
                WriteByte(ref block, offset + 1, setting.MonitorType);
                WriteUInt16(ref block, offset + 2, setting.MonitorVP);
                WriteUInt16(ref block, offset + 4, setting.ID);
                WriteUInt16(ref block, offset + 6, setting.Reserved);
                WriteUInt32(ref block, offset + 8, setting.LastValueSave);
                WriteUInt32(ref block, offset + 12, setting.LastValueLeft);
                WriteUInt32(ref block, offset + 16, setting.LastValueRight);
                WriteUInt32(ref block, offset + 20, setting.ValueLeft);
                WriteUInt32(ref block, offset + 24, setting.ValueRight);
                WriteUInt32(ref block, offset + 28, setting.StartTime);
                WriteByte(ref block, offset + 32, setting.EncodingMethod);
                offset += RuleSize;
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding gbk = Encoding.GetEncoding("GBK");
            foreach (AlarmTextItemJson item in texts)
            {
                WriteUInt16(ref block, offset, item.Value);
                byte[] text = EncodeText(gbk, item.Text ?? string.Empty, config.TextLength);
                Array.Copy(text, 0, block, offset + 2, text.Length);
                offset += textEntrySize;
            }

            return block;
        }

        /// <summary>
        /// Drops characters from the end until the text fits in maxBytes, so a double-byte
        /// character is never cut in half.
        /// </summary>
        private static byte[] EncodeText(Encoding encoding, string text, int maxBytes)
        {
            while (text.Length > 0 && encoding.GetByteCount(text) > maxBytes)
            {
                text = text.Substring(0, text.Length - 1);
            }
            return encoding.GetBytes(text);
        }
    }
}

/*
 * Builds a keyboard definition file: a 352-byte (0x160) head, a 10-byte record per key, an 8-byte
 * record per icon, then one image record. Callers set the properties, add keys and icons, and call
 * Save. Save fills one byte array sized in advance, has JpegHelper prepare the background with a
 * value from GetImageXor, fills two CRCs through WriteCrcs and writes the file.
 * KeyboardInputEventArgs carries a command code for input events.
 */
using DGUSUtility.Common;
using DGUSUtility.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Save writes the rectangle as start and end corners, followed by Key1 and Key2 as one byte
    /// each.
    /// </summary>
    public class KeyboardKeyInfo
    {
        public DRect Rect { get; set; }
        public byte Key1 { get; set; }
        public byte Key2 { get; set; }

        public KeyboardKeyInfo()
        {
        }
    }

    /// <summary>
    /// Key links a key code to this icon in Save's 256-entry table. Save writes the rectangle as
    /// start corner, width and height.
    /// </summary>
    public class KeyboardIconInfo
    {
        public DRect Rect { get; set; }
        public byte Key { get; set; }

        public KeyboardIconInfo()
        {
        }
    }

    public class KeyboardFileBuilder
    {
        public byte Version { get; set; }          // 版本号
        public byte Year { get; set; }             // 年
        public byte Month { get; set; }            // 月
        public byte Day { get; set; }              // 日
        public byte Encrypt { get; set; }          // 加密
        public string Description { get; set; }    // 描述
        public string Image { get; set; }          // 背景图片

        public DRect TP_Area { get; set; }                  // 有效触摸区域
        public DRect TP_Active_Positon { get; set; }        // 有效触摸区域的起始点地址值
        public DRect Scan_Text_Position { get; set; }       // 输入显示光标相对于TP_Active_Positon坐标的偏移位置
        public byte InputAlign { get; set; }                // 输入内容的对齐方式，0:左对齐;1:右对齐;

        public byte BgFilter { get; set; }          // 背景框颜色 (0是透明背景)
        public byte ActiveBgFilter { get; set; }    // 按下时的按键背景框颜色 (0是透明背景)
        public byte IconBgFilter { get; set; }      // 按下时的图标背景框颜色 (0是透明背景)

        /// <summary>
        /// Records are written in the order they were added, and duplicates are not rejected.
        /// </summary>
        private List<KeyboardKeyInfo> Keys { get; set; } = new List<KeyboardKeyInfo>();
        private List<KeyboardIconInfo> Icons { get; set; } = new List<KeyboardIconInfo>();

        public void AddKey(KeyboardKeyInfo info)
        {
            Keys.Add(info);
        }

        public void AddIcon(KeyboardIconInfo info)
        {
            Icons.Add(info);
        }

        /// <summary>
        /// When no icon matches, the result is 0, the same as a match on the first icon.
        /// </summary>
        private int GetIconIndex(byte key)
        {
            int pos = 0;
            for (int i = 0; i < Icons.Count; i++)
            {
                if (Icons[i].Key == key)
                {
                    pos = i;
                    break;
                }
            }
            return pos;
        }

        /// <summary>
        /// ff, the value passed into the image encoding: the sum of the two bytes of the CRC of
        /// Encrypt and ec, mod 256, so the image depends on Encrypt and on the key and icon counts.
        /// </summary>
        public static int GetImageXor(byte encrypt, UInt16 ec)
        {
            byte[] part0 = new byte[3];
            ByteArrayHelper.WriteByte(ref part0, 0, encrypt);
            ByteArrayHelper.WriteUInt16(ref part0, 1, ec);

            Crc16 crc = new Crc16();
            for (int i = 0; i < part0.Length; i++)
            {
                crc.Write(part0[i]);
            }

            // Splits the CRC into bytes. For example, 0x12F4 gives 0x12 + 0xF4 = 262, and 262 mod
            // 256 gives 6.
            int crcValue = crc.Get();
            int highByte = (crcValue >> 8);
            int lowByte = crcValue - highByte * 256;
            return (highByte + lowByte) % 256;
        }

        /// <summary>
        /// The data CRC covers offsets 48 to the end and is stored at 44. The header CRC covers
        /// bytes 0 through 44 and is stored at 46. Byte 44 belongs to the data CRC, so the data CRC
        /// must be written first.
        /// </summary>
        public static void WriteCrcs(ref byte[] source)
        {
            Crc16 dataCrc = new Crc16();
            for (int i = 48; i < source.Length; i++)
            {
                dataCrc.Write(source[i]);
            }
            ByteArrayHelper.WriteUInt16(ref source, 44, dataCrc.Get());

            Crc16 headerCrc = new Crc16();
            for (int i = 0; i < 45; i++)
            {
                headerCrc.Write(source[i]);
            }
            ByteArrayHelper.WriteUInt16(ref source, 46, headerCrc.Get());
        }

        /// <summary>
        /// Returns -1 when Image or any of the three rectangles is missing, passes on a nonzero
        /// JpegHelper result, and otherwise returns 0. ec is the offset of the image record; 3 keys
        /// and 2 icons give 352 + 30 + 16 = 398. It is computed before the image because image
        /// preparation depends on it through GetImageXor.
        /// </summary>
        public int Save(string savePath)
        {
            if (string.IsNullOrEmpty(Image)) return -1;
            if (TP_Area == null) return -1;
            if (TP_Active_Positon == null) return -1;
            if (Scan_Text_Position == null) return -1;

            UInt16 ec = (UInt16)(0x160 + (10 * Keys.Count) + (8 * Icons.Count));
            int ff = GetImageXor(Encrypt, ec);

            int ret = JpegHelper.GetUICJpegInfo(Image, ff, out UInt16 width, out UInt16 height, out UInt16 headerLength, out byte[] data);
            if (ret != 0) return ret;

            // Exact file size, since the image record is a 10-byte header plus the prepared bytes.
            int capacity = 0x160 + 10 * Keys.Count + 8 * Icons.Count + data.Length + 10;
            byte[] source = new byte[capacity];

            int pos = 0;
            // Offset 0 holds the constant 1, and offset 2 holds the total file size.
            ByteArrayHelper.WriteUInt16(ref source, pos, 1);
            pos += 2;
            ByteArrayHelper.WriteUInt32(ref source, pos, (UInt32)capacity);
            pos += 4;
            ByteArrayHelper.WriteByte(ref source, pos, Version);
            pos++;
            ByteArrayHelper.WriteByte(ref source, pos, Year);
            pos++;
            ByteArrayHelper.WriteByte(ref source, pos, Month);
            pos++;
            ByteArrayHelper.WriteByte(ref source, pos, Day);
            pos++;
            ByteArrayHelper.WriteByte(ref source, pos, Encrypt);
            pos++;

            // The description is UTF-8 cut to 32 bytes, which can split a multibyte character, and
            // desCount records the length used. Array.Resize turns null into a new zeroed 32-byte
            // array.
            byte[] desBytes = string.IsNullOrEmpty(Description) ? null : Encoding.UTF8.GetBytes(Description);
            int desCount = 0;
            if (desBytes != null)
            {
                desCount = desBytes.Length > 32 ? 32 : desBytes.Length;
            }
            Array.Resize<byte>(ref desBytes, 32);
            for (int i = desCount; i < desBytes.Length; i++)
            {
                desBytes[i] = 0;
            }

            ByteArrayHelper.WriteByte(ref source, pos, (byte)desCount);
            pos++;
            ByteArrayHelper.WriteArray(ref source, pos, ref desBytes);
            pos += desBytes.Length;
            // Skips offsets 44–47, the CRC slots that WriteCrcs fills.
            pos += 4;

            ByteArrayHelper.WriteUInt16(ref source, pos, ec);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, 0x160);
            pos += 2;
            // The count is stored in one byte, so more than 255 keys wraps.
            ByteArrayHelper.WriteByte(ref source, pos, (byte)Keys.Count);
            pos++;
            ByteArrayHelper.WriteByte(ref source, pos, BgFilter);
            pos++;
            ByteArrayHelper.WriteByte(ref source, pos, ActiveBgFilter);
            pos++;
            ByteArrayHelper.WriteByte(ref source, pos, IconBgFilter);
            pos++;
            // Offset of the icon records, right after the key records.
            ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)(0x160 + (10 * Keys.Count)));
            pos += 2;
            ByteArrayHelper.WriteByte(ref source, pos, InputAlign);
            pos++;
            for (int i = 0; i < 5; i++)
            {
                ByteArrayHelper.WriteByte(ref source, pos++, (byte)0);
            }

            ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)TP_Area.Xs);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)TP_Area.Ys);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)TP_Area.Xe);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)TP_Area.Ye);
            pos += 2;

            ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)TP_Active_Positon.Xs);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)TP_Active_Positon.Ys);
            pos += 2;
            // Right-aligned input anchors at the end x of Scan_Text_Position. Y is Ys either way.
            if (InputAlign == 0)
            {
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)Scan_Text_Position.Xs);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)Scan_Text_Position.Ys);
                pos += 2;
            }
            else
            {
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)Scan_Text_Position.Xe);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)Scan_Text_Position.Ys);
                pos += 2;
            }
            for (int i = 0; i < 16; i++)
            {
                ByteArrayHelper.WriteByte(ref source, pos++, (byte)0);
            }

            // Offsets 96–351 hold one icon index per key code 0–255. The table ends exactly at
            // 0x160, where the key records start.
            for (int i = 0; i < 256; i++)
            {
                int index = GetIconIndex((byte)i);
                ByteArrayHelper.WriteByte(ref source, pos++, (byte)index);
            }

            foreach (var key in Keys)
            {
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)key.Rect.Xs);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)key.Rect.Ys);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)key.Rect.Xe);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)key.Rect.Ye);
                pos += 2;
                ByteArrayHelper.WriteByte(ref source, pos, key.Key1);
                pos++;
                ByteArrayHelper.WriteByte(ref source, pos, key.Key2);
                pos++;
            }

            foreach (var icon in Icons)
            {
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)icon.Rect.Xs);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)icon.Rect.Ys);
                pos += 2;
                // Width and height are stored here instead of end coordinates.
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)(icon.Rect.Xe - icon.Rect.Xs));
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)(icon.Rect.Ye - icon.Rect.Ys));
                pos += 2;
            }

            ByteArrayHelper.WriteUInt16(ref source, pos, width);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, height);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, headerLength);
            pos += 2;
            ByteArrayHelper.WriteUInt32(ref source, pos, (UInt32)(data.Length - headerLength));
            pos += 4;

            ByteArrayHelper.WriteArray(ref source, pos, ref data);
            pos += data.Length;

            // Runs last because both CRCs cover everything written above, including the image.
            WriteCrcs(ref source);

            using (BinaryWriter bw = new BinaryWriter(File.Open(savePath, FileMode.Create, FileAccess.Write)))
            {
                bw.Write(source);
            }

            return 0;
        }
    }

    public class KeyboardInputEventArgs : EventArgs
    {
        /// <summary>
        /// Values of Command: the input was cancelled, the input was confirmed, or the typed text
        /// changed and displays should redraw.
        /// </summary>
        public enum EventType
        {
            InputCancelResult = 1,
            InputSuccessResult = 2,
            InputRefreshResult = 3
        }

        /// <summary>
        /// Stored as a plain int, so compare it with EventType values cast to int.
        /// </summary>
        public int Command { get; private set; }

        public KeyboardInputEventArgs(int command)
        {
            Command = command;
        }
    }
}

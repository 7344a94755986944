/*
 * Turns an ICL container written by IclFileBuilder back into separate JPEG files. Parse checks the
 * signature and the constant 4 at offset 12, then reads the highest ID and the crypto byte. It
 * walks the offset table from offset 16, writing each present icon as <id>.jpg into dirName and
 * adding it to Icons. Any exception returns -1, possibly after some icons were already written and
 * added.
 */
using DGUSUtility.Tools;
using System;
using System.Collections.Generic;
using System.IO;

namespace VeldeZa.Tools
{
    public class IclFileParser
    {
        public static readonly byte[] StartCode = new byte[] { 0x44, 0x47, 0x55, 0x53, 0x5F, 0x33 };

        public IclFileParser()
        {
            Icons = new List<IclIconInfo>();
        }

        public string FileName { get; set; }
        public UInt16 IconIdMax { get; set; }
        public byte CryptoFlag { get; set; }
        public List<IclIconInfo> Icons { get; set; }

        /// <summary>
        /// FileName must be set before the call. dirName is created if it is missing.
        /// </summary>
        public int Parse(string dirName)
        {
            try
            {
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                byte[] data = File.ReadAllBytes(FileName);
                if (data.Length < StartCode.Length) return -1;

                if (data[0] != StartCode[0] || data[1] != StartCode[1] ||
                    data[2] != StartCode[2] || data[3] != StartCode[3] ||
                    data[4] != StartCode[4] || data[5] != StartCode[5])
                {
                    return -1;
                }

                if (data[12] != 4) return -1;

                IconIdMax = ByteArrayHelper.ReadUInt16(ref data, 13);
                CryptoFlag = data[15];

                int iconInfoOffset = 16;
                for (int k = 0; k <= IconIdMax; k++)
                {
                    UInt32 offset = ByteArrayHelper.ReadUInt32(ref data, iconInfoOffset);
                    iconInfoOffset += 4;
                    // A zero slot means there is no icon for this ID.
                    if (offset == 0) continue;

                    string iconPath = dirName + "\\" + k.ToString() + ".jpg";
                    // Width and height sit at offset and offset+2 and are not read here. Header
                    // and scan bytes start at offset+10.
                    UInt16 headerLength = ByteArrayHelper.ReadUInt16(ref data, (int)offset + 4);
                    UInt32 dataLen = ByteArrayHelper.ReadUInt32(ref data, (int)offset + 6);
                    UInt32 dataLenAll = headerLength + dataLen;
                    byte[] part1 = new byte[headerLength];
                    Array.Copy(data, offset + 10, part1, 0, headerLength);
                    byte[] part2 = new byte[dataLen];
                    Array.Copy(data, offset + 10 + headerLength, part2, 0, dataLen);
                    int sosPos = -1;
                    // Searches backwards for the last FF DA in the header, the scan segment that
                    // TryAlignAndPadJpeg grew with zeros.
                    for (int i = headerLength - 1; i > 0; i--)
                    {
                        if (part1[i] == 0xDA && part1[i - 1] == 0xFF)
                        {
                            sosPos = i - 1;
                            break;
                        }
                    }
                    // Reads only the low byte of the scan-segment length. The excess over 12 is
                    // taken as padding at the end of the header, which is dropped while the length
                    // is reset to 12. A stored length of 15 removes 3 bytes.
                    int paddingLength = part1[sosPos + 3] - 12;
                    part1[sosPos + 3] = 12;
                    byte[] jpegBytes = new byte[dataLenAll - paddingLength];
                    Array.Copy(part1, 0, jpegBytes, 0, headerLength - paddingLength);
                    Array.Copy(part2, 0, jpegBytes, headerLength - paddingLength, dataLen);

                    using (BinaryWriter bw = new BinaryWriter(File.Open(iconPath, FileMode.Create, FileAccess.Write)))
                    {
                        bw.Write(jpegBytes);
                    }

                    IclIconInfo info = new IclIconInfo((ushort)k, iconPath);
                    Icons.Add(info);
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return 0;
        }
    }
}

/*
 * Collects icons keyed by a 16-bit ID and writes them into one ICL container file. Each icon comes
 * from a file path, a path that IconLibrary recognizes as a system icon, or raw image bytes. The
 * Add methods only edit the shared Icons list. Save then writes a 16-byte header and an offset
 * table with one 4-byte slot per ID from 0 to the highest ID, and appends one record per icon
 * through WriteIcon. Each record's bytes come from GetIclJpegInfo, which passes the image through
 * ProcessIclJpegData and TryAlignAndPadJpeg to meet a size limit and 4-byte alignment.
 */
using DGUSUtility.Common;
using DGUSUtility.Tools;
using DGUSIconLibrary;
using System;
using System.Collections.Generic;
using System.IO;

namespace VeldeZa.Tools
{
    public class IclFileBuilder
    {
        /// <summary>
        /// StartCode is the 6-byte signature that Save writes first and that IclFileParser checks.
        /// </summary>
        public IclFileBuilder(ushort idMax, byte crypto)
        {
            FileId = 0;
            StartCode = new byte[] { 0x44, 0x47, 0x55, 0x53, 0x5F, 0x33 };
            IconIdMax = idMax;
            CryptoFlag = crypto;

            Icons = new List<IclIconInfo>();
        }

        public int FileId { get; set; }
        public byte[] StartCode { get; set; }
        public UInt16 IconIdMax { get; set; }
        public byte CryptoFlag { get; set; }
        /// <summary>
        /// The Add methods either reuse the entry that already has an ID or append past GetMaxId.
        /// Every lookup in this class is a linear scan that returns the first match.
        /// </summary>
        public List<IclIconInfo> Icons { get; set; }

        /// <summary>
        /// An entry that already has this ID gets its path replaced in place; otherwise a new entry
        /// is appended. Always returns 0.
        /// </summary>
        public int AddFile(UInt16 iconId, string filePath)
        {
            foreach (var icon in Icons)
            {
                if (icon.IconId == iconId)
                {
                    icon.IconPath = filePath;
                    return 0;
                }
            }

            Icons.Add(new IclIconInfo(iconId, filePath));
            return 0;
        }

        /// <summary>
        /// Clearing IconPath means path lookups, such as GetIconIdByPath and AddGroupFile, no
        /// longer match this entry.
        /// </summary>
        public int AddFile(UInt16 iconId, byte[] image)
        {
            foreach (var icon in Icons)
            {
                if (icon.IconId == iconId)
                {
                    icon.IconPath = null;
                    icon.IconData = image;
                    return 0;
                }
            }

            Icons.Add(new IclIconInfo(iconId, image));
            return 0;
        }

        /// <summary>
        /// Returns the ID the path ends up under. A path that is already present returns its
        /// existing ID. A new path gets GetMaxId()+1, so IDs 0, 2 and 5 in use give 6. The empty
        /// case comes first because GetMaxId also returns 0 for an empty list, which would make the
        /// first icon 1.
        /// </summary>
        public int AddFile(string filePath)
        {
            if (Icons.Count == 0)
            {
                Icons.Add(new IclIconInfo(0, filePath));
                return 0;
            }

            int ret = GetIconIdByPath(filePath);
            if (ret >= 0) return ret;

            UInt16 id = GetMaxId();
            Icons.Add(new IclIconInfo(++id, filePath));

            return id;
        }

        /// <summary>
        /// Reports the first ID of the run through startIconId and always returns 0. A run is
        /// reused when an entry holds filePaths[0] and the IDs right after it hold the remaining
        /// paths in order. For example, entries 3→a, 4→b, 5→c with the list [b, c] give 4 and add
        /// nothing. Otherwise the whole run is appended from 0 for an empty list, or from
        /// GetMaxId()+1.
        /// </summary>
        public int AddGroupFile(List<string> filePaths, out int startIconId)
        {
            startIconId = 0;

            if (filePaths.Count == 0) return 0;

            bool matched = false;
            foreach (var itm in Icons)
            {
                if (itm.IconPath == filePaths[0])
                {
                    bool isMatch = true;
                    for (int i = 1; i < filePaths.Count; i++)
                    {
                        // Only consecutive IDs count. A gap in the IDs or a different path at any
                        // position rejects this candidate, and the scan goes on to the next entry
                        // with the same first path.
                        string path = GetIconPathById(itm.IconId + i);
                        if (path == null || path != filePaths[i])
                        {
                            isMatch = false;
                            break;
                        }
                    }

                    if (isMatch)
                    {
                        matched = true;
                        startIconId = itm.IconId;
                        break;
                    }
                }
            }

            if (matched) return 0;

            if (Icons.Count == 0)
            {
                startIconId = 0;
            }
            else
            {
                startIconId = GetMaxId() + 1;
            }

            int startId = startIconId;
            foreach (var path in filePaths)
            {
                // The cast to UInt16 wraps IDs past 65535 around to 0.
                Icons.Add(new IclIconInfo((UInt16)(startId++), path));
            }

            return 0;
        }

        /// <summary>
        /// Byte images are never compared with existing entries, so each call appends a new run
        /// past the current highest ID.
        /// </summary>
        public int AddGroupFile(List<byte[]> images, out int startIconId)
        {
            startIconId = 0;

            if (images.Count == 0) return 0;

            if (Icons.Count == 0)
            {
                startIconId = 0;
            }
            else
            {
                startIconId = GetMaxId() + 1;
            }

            int startId = startIconId;
            foreach (var image in images)
            {
                Icons.Add(new IclIconInfo((UInt16)(startId++), image));
            }

            return 0;
        }

        /// <summary>
        /// Replaces any existing file at savePath and returns 0. dataPos always holds the offset of
        /// the next free byte. After the header and table it is 16 + 4 × (maxId + 1), so maxId 2
        /// gives 28. Every record length is a multiple of 4, so every record also starts on one.
        /// </summary>
        public int Save(string savePath)
        {
            UInt16 maxId = GetMaxId();

            int dataPos = 0;

            // The writer and reader share one stream, which lets the CRC pass read back exactly
            // the bytes that were written.
            FileStream fs = File.Open(savePath, FileMode.Create, FileAccess.ReadWrite);
            BinaryWriter bw = new BinaryWriter(fs);
            BinaryReader br = new BinaryReader(fs);

            bw.Write(StartCode, 0, StartCode.Length);
            dataPos += StartCode.Length;

            // Placeholder at offset 6 for the CRC, which is patched at the end.
            bw.WriteUInt16(0);
            dataPos += 2;

            // Placeholder at offset 8 for the byte count, which is patched once dataPos is final.
            bw.WriteUInt32(0);
            dataPos += 4;

            // Constant 4 at offset 12, which IclFileParser requires.
            bw.Write((byte)4);
            dataPos += 1;

            bw.WriteUInt16(maxId);
            dataPos += 2;

            bw.Write(CryptoFlag);
            dataPos += 1;

            // Offset table at 0x10. WriteIcon fills the slot of each icon it writes. IDs with no
            // entry, or whose image fails to convert, keep 0, and IclFileParser skips those.
            for (int id = 0; id <= maxId; id++)
            {
                bw.WriteUInt32(0);
                dataPos += 4;
            }

            for (int id = 0; id <= maxId; id++)
            {
                IclIconInfo info = GetIconById(id);
                if (info == null) continue;

                // WriteIcon returns -1 before writing anything, so on failure dataPos is not
                // advanced.
                int ret = WriteIcon(bw, info, dataPos);
                if (ret > 0)
                {
                    dataPos += ret;
                }
            }

            bw.Seek(8, SeekOrigin.Begin);
            // Counts the bytes from offset 8 to the end, including this field itself.
            bw.WriteUInt32((UInt32)(dataPos - 8));

            // Rewinds to 8 for the reader. The CRC covers those same dataPos - 8 bytes, so it can
            // only be computed once the length field is final.
            bw.Seek(8, SeekOrigin.Begin);
            Crc16 crc = new Crc16();
            try
            {
                for (int i = 0; i < dataPos - 8; i++)
                {
                    crc.Write(br.ReadByte());
                }
            }
            catch (System.IO.EndOfStreamException) { }

            // The CRC goes at offset 6, which lies outside the range it covers.
            bw.Seek(6, SeekOrigin.Begin);
            bw.WriteUInt16(crc.Get());

            br.Close();
            bw.Close();

            return 0;
        }

        /// <summary>
        /// Returns 0 both for an empty list and when 0 is the highest ID, which is why callers
        /// check Icons.Count first.
        /// </summary>
        public UInt16 GetMaxId()
        {
            UInt16 maxId = 0;

            foreach (var icon in Icons)
            {
                if (maxId < icon.IconId) maxId = icon.IconId;
            }

            return maxId;
        }

        /// <summary>
        /// Returns the record length, or -1 when the image cannot be prepared. A record holds
        /// width, height, header length and scan length (2+2+2+4 = 10 bytes), followed by the
        /// prepared bytes. The scan length is data.Length minus headerLength, which lets the parser
        /// split header from scan data. The writer is left at the end of the record.
        /// </summary>
        static private int WriteIcon(BinaryWriter writer, IclIconInfo info, int dataPos)
        {
            UInt16 width, height, headerLength;
            byte[] data;
            if (GetIclJpegInfo(info, out width, out height, out headerLength, out data) != 0) return -1;

            // The table starts at 0x10 with 4 bytes per ID, so ID 3 maps to 0x1C.
            int addr = 0x10 + info.IconId * 4;

            writer.Seek(addr, SeekOrigin.Begin);
            writer.WriteUInt32((UInt32)dataPos);

            writer.Seek(dataPos, SeekOrigin.Begin);
            writer.WriteUInt16(width);
            writer.WriteUInt16(height);
            writer.WriteUInt16(headerLength);
            writer.WriteUInt32((UInt32)(data.Length - headerLength));
            writer.Write(data);

            return 2 + 2 + 2 + 4 + data.Length;
        }

        /// <summary>
        /// Returns 0 or -1. Any exception becomes -1. In-memory IconData takes priority over any
        /// path and is prepared through a ref to the entry, so the entry keeps the prepared bytes.
        /// A system-icon path is rendered and encoded at the configured quality (default 75). Any
        /// other path must name a file of more than 3 bytes and at most 10,485,760 bytes.
        /// </summary>
        static private int GetIclJpegInfo(IclIconInfo iconInfo, out UInt16 width, out UInt16 height, out UInt16 headerLength, out byte[] data)
        {
            width = 0;
            height = 0;
            headerLength = 0;
            data = null;

            if (iconInfo.IconData != null)
            {
                if (ProcessIclJpegData(ref iconInfo.IconData, out width, out height, out headerLength) != 0)
                {
                    return -1;
                }

                data = iconInfo.IconData;

                return 0;
            }
            else
            {
                if (IconLibrary.IsSysIcon(iconInfo.IconPath))
                {
                    try
                    {
                        var bitmap = IconLibrary.GetIconWithSmartBackground(iconInfo.IconPath);
                        if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0)
                        {
                            return -1;
                        }

                        int quality = GlobalParameters.GetIntParam(GlobalParamType.ICON_JPEG_QUALITY, 75);
                        byte[] source = JpegHelper.ConvertToJpeg444(bitmap, quality);

                        if (ProcessIclJpegData(ref source, out width, out height, out headerLength) != 0)
                        {
                            return -1;
                        }

                        data = source;

                        return 0;
                    }
                    catch (Exception)
                    {
                        return -1;
                    }
                }
                else
                {
                    try
                    {
                        FileInfo info = new FileInfo(iconInfo.IconPath);
                        if (info.Length <= 3 || info.Length > 1 * 1024 * 1024 * 10)
                        {
                            return -1;
                        }

                        byte[] source = File.ReadAllBytes(iconInfo.IconPath);

                        // Bytes that cannot be prepared as they are fall back to rendering the
                        // path through IconLibrary and re-encoding it.
                        if (ProcessIclJpegData(ref source, out width, out height, out headerLength) != 0)
                        {
                            try
                            {
                                var bitmap = IconLibrary.GetIconWithSmartBackground(iconInfo.IconPath);
                                if (bitmap.Width <= 0 || bitmap.Height <= 0)
                                {
                                    return -1;
                                }

                                int quality = GlobalParameters.GetIntParam(GlobalParamType.ICON_JPEG_QUALITY, 75);
                                source = JpegHelper.ConvertToJpeg444(bitmap, quality);

                                if (ProcessIclJpegData(ref source, out width, out height, out headerLength) != 0)
                                {
                                    return -1;
                                }
                            }
                            catch (Exception)
                            {
                                return -1;
                            }
                        }

                        data = source;

                        return 0;
                    }
                    catch (Exception)
                    {
                        return -1;
                    }
                }
            }
        }
        
        /// <summary>
        /// Replaces data only on success and returns 0 or -1. The sampling setting maps 1 to 4:1:1,
        /// 2 to 4:2:0, and anything else to 4:4:4. The original bytes are tried first. With
        /// ICON_JPEG_AUTO_COMPRESS equal to 1, original bytes that fit are kept unchanged;
        /// otherwise they are re-encoded with the configured quality and sampling. A failure that
        /// is not a size overflow returns -1.
        /// </summary>
        static private int ProcessIclJpegData(ref byte[] data, out UInt16 width, out UInt16 height, out UInt16 headerLength)
        {
            width = 0;
            height = 0;
            headerLength = 0;

            bool autoCompress = GlobalParameters.GetIntParam(GlobalParamType.ICON_JPEG_AUTO_COMPRESS, 0) == 1;
            int subsampleModeIndex = GlobalParameters.GetIntParam(GlobalParamType.ICON_JPEG_SAMPLING, 0);
            TurboJpegWrapper.TJSubsamplingOption subsampleMode = subsampleModeIndex switch
            {
                0 => TurboJpegWrapper.TJSubsamplingOption.Chrominance444,
                1 => TurboJpegWrapper.TJSubsamplingOption.Chrominance411,
                2 => TurboJpegWrapper.TJSubsamplingOption.Chrominance420,
                _ => TurboJpegWrapper.TJSubsamplingOption.Chrominance444
            };

            int quality = GlobalParameters.GetIntParam(GlobalParamType.ICON_JPEG_QUALITY, 75);
            // ICON_MAX_SIZE 0 selects the smaller limit; any other value selects the larger one.
            int maxSize = GlobalParameters.GetIntParam(GlobalParamType.ICON_MAX_SIZE, 0) == 0 ? 253942 : 778230;

            // Every re-encode starts from this copy of the caller's input, never from an earlier
            // padded attempt.
            byte[] DataBackup = data;

            byte[] sourceData = data;
            
            int ret = TryAlignAndPadJpeg(ref sourceData, maxSize, out width, out height, out headerLength, out bool isSizeOverflow);
            if (ret == 0)
            {
                if (autoCompress && !isSizeOverflow)
                {
                    data = sourceData;
                    return ret;
                }

                sourceData = JpegHelper.ConvertToJpeg(DataBackup, quality, subsampleMode);

                ret = TryAlignAndPadJpeg(ref sourceData, maxSize, out width, out height, out headerLength, out isSizeOverflow);
                if (ret == 0)
                {
                    data = sourceData;
                    return ret;
                }
            }

            // The quality ladder re-encodes at quality, quality-5, and so on down to the last
            // value ≥ 1; with 75 that is 15 tries, from 75 to 5. The first result that fits is
            // kept and logged. A failure that is not an overflow ends the ladder with -1.
            if (isSizeOverflow)
            {
                for (int i = quality; i >= 1; i -= 5)
                {
                    sourceData = JpegHelper.ConvertToJpeg(DataBackup, i, subsampleMode);

                    ret = TryAlignAndPadJpeg(ref sourceData, maxSize, out width, out height, out headerLength, out isSizeOverflow);
                    if (ret == 0)
                    {
                        data = sourceData;
                        Logger.Warn($"Automatically reduce image preservation accuracy: Quality={i}, Size={data.Length / 1024} KB");
                        return ret;
                    }

                    if (!isSizeOverflow)
                    {
                        break;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns 0 or -1, and sets isSizeOverflow only when the size check fails. Size comes from
        /// the first FF C0 (baseline start-of-frame) segment, so data without that marker fails.
        /// headerLength ends up at the end of the FF DA (start-of-scan) segment. That is where
        /// WriteIcon and IclFileParser split header from scan data.
        /// </summary>
        static private int TryAlignAndPadJpeg(ref byte[] data, int maxSize, out UInt16 width, out UInt16 height, out UInt16 headerLength, out bool isSizeOverflow)
        {
            width = 0;
            height = 0;
            headerLength = 0;
            isSizeOverflow = false;

            byte[] marker = new byte[2] { 0xFF, 0xC0 };
            int pos = ByteArrayHelper.IndexOf(ref data, marker);
            if (pos < 0 || pos + 9 >= data.Length)
            {
                return -1;
            }

            // After the marker come a 2-byte length and 1-byte precision, then big-endian height
            // and width.
            height = (UInt16)((data[pos + 5] << 8) | data[pos + 6]);
            width = (UInt16)((data[pos + 7] << 8) | data[pos + 8]);

            marker = new byte[2] { 0xFF, 0xFE };
            pos = ByteArrayHelper.IndexOf(ref data, marker);
            if (pos > -1)
            {
                // The comment length counts its own two bytes but not the marker, hence len + 2.
                int len = (data[pos + 2] << 8) + data[pos + 3];
                ByteArrayHelper.Remove(ref data, pos, len + 2);
            }

            // The limit is checked before padding, and the padding below can add up to 3 + 3 + 8 =
            // 14 more bytes.
            if (data.Length > maxSize)
            {
                isSizeOverflow = true;
                return -1;
            }

            marker = new byte[2] { 0xFF, 0xDA };
            pos = ByteArrayHelper.IndexOf(ref data, marker);
            if (pos < 0)
            {
                return -1;
            }

            int sosLength = (data[pos + 2] << 8) + data[pos + 3];

            // Aligns the future headerLength plus the 10-byte record header to 4 by inserting
            // zeros at the end of the scan segment. For example, pos 601 and sosLength 12 give 625
            // % 4 = 1. Three zeros are inserted, so sosLength becomes 15 and 601+2+15+10 = 628.
            // IclFileParser strips these zeros using the grown length.
            int mod = (pos + 1 + 1 + sosLength + 10) % 4;
            if (mod > 0)
            {
                for (int i = mod; i < 4; i++)
                {
                    ByteArrayHelper.Insert(ref data, pos + 2 + sosLength, (byte)0);
                    sosLength++;
                }

                // The length is rewritten big-endian to include the inserted zeros.
                data[pos + 2] = (byte)((sosLength >> 8) & 0xFF);
                data[pos + 3] = (byte)(sosLength & 0xFF);
            }

            // Pads the total plus the 10-byte record header to a multiple of 4, then appends 8
            // zeros, which keep that alignment.
            mod = (data.Length + 10) % 4;
            if (mod > 0)
            {
                for (int i = mod; i < 4; i++)
                {
                    ByteArrayHelper.Append(ref data, (byte)0);
                }
            }

            for (int i = 0; i < 8; i++)
            {
                ByteArrayHelper.Append(ref data, (byte)0);
            }

            headerLength = (UInt16)(pos + 2 + sosLength);

            return 0;
        }

        /// <summary>
        /// Returns null both when the ID is absent and when its entry holds only image bytes.
        /// </summary>
        private string GetIconPathById(int id)
        {
            foreach (var icon in Icons)
            {
                if (icon.IconId == id) return icon.IconPath;
            }

            return null;
        }

        private IclIconInfo GetIconById(int id)
        {
            foreach (var icon in Icons)
            {
                if (icon.IconId == id) return icon;
            }

            return null;
        }

        /// <summary>
        /// Returns -1 when nothing matches. A null argument matches entries that hold only image
        /// bytes.
        /// </summary>
        private int GetIconIdByPath(string path)
        {
            foreach (var icon in Icons)
            {
                if (icon.IconPath == path) return icon.IconId;
            }

            return -1;
        }
    }
}

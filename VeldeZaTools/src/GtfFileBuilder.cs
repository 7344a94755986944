/*
 * Assembles a font library file from a list of fonts: CreateFontInfo loads a JPEG and finds where
 * its scan data begins, AddFont takes a slot, SetCharInfo fills glyph boxes, and Save writes the
 * file. Save calls WriteHeader, WriteFontPointers and WriteFontData in that order, because
 * WriteFontData aligns from the current stream position and back-fills the size WriteHeader left
 * at offset 10. The layout is a 16-byte header, a 1020-entry pointer table ending at 4096, one
 * 4096-byte index block per font, then the JPEGs back to back, each padded to 4 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DGUSUtility.Tools;

namespace VeldeZa.Tools
{
    /// <summary>
    /// GTF 字库文件构建器
    /// 支持创建和导出 GTF 字库文件
    /// </summary>
    public class GtfFileBuilder
    {


        /// <summary>
        /// 构造函数
        /// </summary>
        public GtfFileBuilder()
        {
            Fonts = new List<GtfFontInfo>();
        }

        /// <summary>
        /// 获取或设置字体列表
        /// </summary>
        public List<GtfFontInfo> Fonts { get; set; }

        /// <summary>
        /// 添加字体
        /// </summary>
        /// <param name="fontInfo">字体信息</param>
        /// <returns>新增字体的索引</returns>
        public int AddFont(GtfFontInfo fontInfo)
        {
            // The pointer table has 1020 slots, so a further font is refused with -1 instead of
            // being added.
            if (Fonts.Count >= 1020) // 最大字体数量
                return -1;

            Fonts.Add(fontInfo);
            return Fonts.Count - 1;
        }

        /// <summary>
        /// 创建一个新的字体信息对象（使用 JPEG 图像）
        /// </summary>
        /// <param name="jpegFilePath">JPEG 图像路径</param>
        /// <param name="encryptMode">编码方式</param>
        /// <param name="filterStrength">滤镜强度</param>
        /// <returns>GTF字体信息对象，如果无效则返回null</returns>
        public GtfFontInfo CreateFontInfo(string jpegFilePath, byte encryptMode = 0x01,
            byte filterStrength = 0x00)
        {
            try
            {
                var fontInfo = new GtfFontInfo
                {
                    IsValid = true,
                    EncryptMode = encryptMode,
                    BackgroundFilterStrength = filterStrength
                };

                // Any failure, such as a missing file, lands in the catch and returns null; on
                // success the stored bytes are the padded copy from ProcessJpegData.
                byte[] jpegData = File.ReadAllBytes(jpegFilePath);
                ushort headerLength;
                ProcessJpegData(ref jpegData, out headerLength);
                
                fontInfo.JpegData = jpegData;
                fontInfo.JpegHeaderLength = headerLength;

                return fontInfo;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 设置字符信息
        /// </summary>
        /// <param name="fontIndex">字体索引</param>
        /// <param name="charId">字符ID (0-255)</param>
        /// <param name="leftTopX">左上角X坐标</param>
        /// <param name="leftTopY">左上角Y坐标</param>
        /// <param name="width">字符宽度</param>
        /// <param name="height">字符高度</param>
        /// <param name="centerX">中心X坐标</param>
        /// <param name="centerY">中心Y坐标</param>
        public bool SetCharInfo(int fontIndex, int charId, ushort leftTopX, ushort leftTopY,
            ushort width, ushort height, ushort centerX = 0, ushort centerY = 0)
        {
            if (fontIndex < 0 || fontIndex >= Fonts.Count || charId < 0 || charId >= 256)
                return false;

            var charInfo = Fonts[fontIndex].Characters[charId];
            charInfo.IsValid = true;
            charInfo.LeftTopX = leftTopX;
            charInfo.LeftTopY = leftTopY;
            charInfo.Width = width;
            charInfo.Height = height;
            // A zero center means half the box, e.g. width 24 and height 30 give center 12, 15.
            charInfo.CenterX = centerX > 0 ? centerX : (ushort)(width / 2);
            charInfo.CenterY = centerY > 0 ? centerY : (ushort)(height / 2);

            return true;
        }

        /// <summary>
        /// 保存GTF字库文件到磁盘
        /// </summary>
        /// <param name="savePath">保存路径</param>
        /// <returns>成功返回0，否则返回错误码</returns>
        public int Save(string savePath)
        {
            try
            {
                // FileMode.Create truncates an existing file; any exception while writing returns
                // -1.
                using (var fileStream = File.Open(savePath, FileMode.Create, FileAccess.Write))
                using (var writer = new BinaryWriter(fileStream))
                {
                    WriteHeader(writer);
                    WriteFontPointers(writer);
                    WriteFontData(writer);
                }

                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 写入文件头
        /// </summary>
        /// <param name="writer">二进制写入器</param>
        public void WriteHeader(BinaryWriter writer)
        {
            // 按照16字节规范写入
            writer.Write(GtfFile.StartCode);             // 0x00: DGUS_3
            writer.Write(GtfFile.FormatFlag);            // 0x06: 文件格式版本
            writer.Write(GtfFile.TypeFlag);              // 0x07: GTF
            // Placeholder for the size field; WriteFontData seeks back to offset 10 and stores
            // file length minus 8.
            writer.Write((uint)0);                       // 0x0A: 总大小，后续修正
            writer.WriteUInt16((ushort)Fonts.Count);           // 0x0E: 字库数量
            // 固定16字节头部
        }

        /// <summary>
        /// 写入字库指针
        /// </summary>
        /// <param name="writer">二进制写入器</param>
        public void WriteFontPointers(BinaryWriter writer)
        {
            // Font i's block is placed at 4096 + i*4096, e.g. font 2 at 12288; each pointer is
            // written as 0x5A plus three bytes, most significant first.
            uint baseOffset = 4096;
            for (int i = 0; i < 1020; i++)
            {
                if (i < Fonts.Count && Fonts[i].IsValid)
                {
                    writer.Write((byte)0x5a);
                    uint ptr = baseOffset + (uint)(i * 4096);
                    writer.Write((byte)((ptr >> 16) & 0xFF));
                    writer.Write((byte)((ptr >> 8) & 0xFF));
                    writer.Write((byte)(ptr & 0xFF));
                }
                else
                {
                    // Unused slots are four zero bytes, which the reader skips because the first
                    // byte is not 0x5A. 1020 entries of 4 bytes after the 16-byte header end
                    // exactly at 4096.
                    writer.Write(0u);
                }
            }
        }

        /// <summary>
        /// 写入字库数据
        /// </summary>
        /// <param name="writer">二进制写入器</param>
        public void WriteFontData(BinaryWriter writer)
        {
            // 4K头对齐
            long headAlign = ((writer.BaseStream.Position + 4095) / 4096) * 4096;
            // Pads with 0xFF to the next 4096 boundary; after the header and full pointer table
            // the position is already 4096, so nothing is added.
            while (writer.BaseStream.Position < headAlign)
                writer.Write((byte)0xFF);

            // JPEGs start after one 4096-byte block per font, e.g. 2 fonts give 4096 + 8192 =
            // 12288.
            uint jpegRegionStart = (uint)(headAlign + Fonts.Count * 4096);

            // 写入每个字体的索引块
            uint jpegPtr = jpegRegionStart;
            for (int i = 0; i < Fonts.Count; i++)
            {
                var font = Fonts[i];
                if (!font.IsValid) continue;

                // 1. A块开头 5A（必须）
                writer.Write((byte)0x5a);

                writer.Write(font.EncryptMode);
                writer.Write(font.BackgroundFilterStrength);

                // JPEG指针
                writer.WriteUInt32(jpegPtr);

                // JPEG长度 3字节
                uint len = (uint)(font.JpegData?.Length ?? 0);
                writer.Write((byte)((len >> 16) & 0xFF));
                writer.Write((byte)((len >> 8) & 0xFF));
                writer.Write((byte)(len & 0xFF));
                // The JPEGs follow one another in font order, each padded to 4 bytes.
                jpegPtr += (uint)AlignTo4((int)len);

                // JPEG头长度
                writer.WriteUInt16(font.JpegHeaderLength);

                // FF FF FF FF 固定收尾: the glyph boxes start at byte 16 of the block.
                writer.Write((byte)0xFF);
                writer.Write((byte)0xFF);
                writer.Write((byte)0xFF);
                writer.Write((byte)0xFF);

                // 写入256字符索引
                for (int c = 0; c < 256; c++)
                {
                    var charInfo = font.Characters[c];
                    if (charInfo.IsValid)
                    {
                        writer.WriteUInt16(charInfo.LeftTopX);
                        writer.WriteUInt16(charInfo.LeftTopY);
                        writer.WriteUInt16(charInfo.Width);
                        writer.WriteUInt16(charInfo.Height);
                        writer.WriteUInt16(charInfo.CenterX);
                        writer.WriteUInt16(charInfo.CenterY);
                    }
                    else
                    {
                        // An unused glyph is 0xFFFF followed by five zero words, 12 bytes like a
                        // real box; the reader sees 0xFF in its second byte and marks it absent.
                        writer.Write((ushort)0xFFFF);
                        writer.Write((ushort)0);
                        writer.Write((ushort)0);
                        writer.Write((ushort)0);
                        writer.Write((ushort)0);
                        writer.Write((ushort)0);
                    }
                }

                // 索引块补齐 4K
                while (writer.BaseStream.Position % 4096 != 0)
                    writer.Write((byte)0xFF);
            }

            // 写入 JPEG 原始数据（无额外像素对齐）
            foreach (var font in Fonts)
            {
                // JPEGs are written in the same order and with the same 4-byte padding that
                // advanced jpegPtr above, so each lands at the offset stored in its block.
                if (!font.IsValid || font.JpegData == null) continue;
                writer.Write(font.JpegData);
                while (writer.BaseStream.Position % 4 != 0)
                    writer.Write((byte)0x00);
            }

            // 最后回填总大小
            long fileLen = writer.BaseStream.Position;
            // The size field gets the final length minus 8, e.g. a 13300-byte file stores 13292.
            writer.BaseStream.Seek(10, SeekOrigin.Begin);
            writer.WriteUInt32((uint)(fileLen - 8));
        }

        public void ProcessJpegData(ref byte[] data, out ushort headerLength)
        {
            int sosPos = -1;
            // Finds the first FF DA start-of-scan marker; its next two bytes are the big-endian
            // segment length, which counts those two bytes.
            for (int i = 0; i < data.Length - 1; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xDA)
                {
                    sosPos = i;
                    break;
                }
            }

            if (sosPos > 0)
            {
                int len = (data[sosPos + 2] << 8) | data[sosPos + 3];
                // headerLength is the offset just past the scan header, e.g. a marker at 600 with
                // length 12 gives 600 + 2 + 12 = 614; a marker at 0, or none, gives 0.
                headerLength = (ushort)(sosPos + 2 + len);
            }
            else
            {
                headerLength = 0;
            }

            // The data is zero-padded to a multiple of 4 and then extended by 8 zero bytes, e.g.
            // 1001 bytes become 1004, then 1012; the reader trims these back to the last FF D9.
            int pad = data.Length % 4;
            if (pad != 0) Array.Resize(ref data, data.Length + (4 - pad));
            Array.Resize(ref data, data.Length + 8);
        }

        /// <summary>
        /// Rounds up to a multiple of 4: 1001 becomes 1004, 1004 stays, 0 stays 0.
        /// </summary>
        public int AlignTo4(int length) => (length + 3) / 4 * 4;
    }
}

/*
 * Reads a binary font library file and exports what it holds. Parse reads a 16-byte header, walks
 * a pointer table at offset 16, and decodes each referenced 4096-byte index block into a
 * GtfFontInfo with its JPEG glyph sheet and 256 glyph boxes. Each JPEG is repaired and trimmed
 * before it is stored. When an output folder is given, Parse writes each sheet there and starts a
 * background task that crops every valid glyph to a PNG under the desktop's GTF_Export folder.
 * Failures are written to log files in that folder, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using DGUSUtility.Tools;
using System.Threading.Tasks;
using System.Windows;

namespace VeldeZa.Tools
{
    public class GtfFile
    {
        /// <summary>
        /// Together these fill the first 10 bytes of a file: six start bytes at offset 0, the
        /// format byte at 6 and three type bytes at 7..9. ValidateHeader checks them, and the
        /// builder's WriteHeader writes them.
        /// </summary>
        public static readonly byte[] StartCode = { 0x44, 0x47, 0x55, 0x53, 0x5F, 0x33 };
        public static readonly byte FormatFlag = 0x17;
        public static readonly byte[] TypeFlag = { 0x47, 0x54, 0x46 };

        /// <summary>
        /// Parse appends each decoded font here and never clears the list, so a second Parse on the
        /// same object adds to the earlier results.
        /// </summary>
        public List<GtfFontInfo> Fonts { get; } = new List<GtfFontInfo>();

        public string FileName { get; set; }
        /// <summary>
        /// Read from offset 10, where the builder stores the total file length minus 8.
        /// </summary>
        public uint DataLength { get; private set; }
        public ushort FontCount { get; private set; }

        /// <summary>
        /// 解析GTF字库文件
        /// </summary>
        /// <param name="dirName"></param>
        /// <returns></returns>
        public int Parse(string dirName)
        {
            try
            {
                if (!string.IsNullOrEmpty(dirName))
                    Directory.CreateDirectory(dirName);
                byte[] data = File.ReadAllBytes(FileName);
                // Anything shorter than the 16-byte header (start bytes, size at 10, font count at
                // 14) is rejected before any field is read.
                if (data.Length < 16) return -1;

                DataLength = ByteArrayHelper.ReadUInt32(ref data, 10);
                FontCount = ByteArrayHelper.ReadUInt16(ref data, 14);

                // The pointer table starts at offset 16 with 4-byte entries and has room for 1020
                // of them, so the header's count is capped there; entry 3, for example, sits at 16
                // + 3*4 = 28.
                for (int i = 0; i < FontCount && i < 1020; i++)
                {
                    int off = 16 + i * 4;
                    if (off + 4 > data.Length) break;
                    // An entry is used only if its first byte is 0x5A; the next three bytes hold
                    // the block offset, and zero or out-of-file offsets are skipped.
                    if (data[off] != 0x5A) continue;

                    uint dataPtr = ByteArrayHelper.ReadUInt24(ref data, off + 1);
                    if (dataPtr == 0 || dataPtr >= data.Length) continue;

                    var info = ParseFontIndexBlock(data, dataPtr);
                    if (info == null) continue;

                    if (!string.IsNullOrEmpty(dirName) && info.JpegData != null)
                    {
                        File.WriteAllBytes(Path.Combine(dirName, $"font_{i}.jpg"), info.JpegData);
                        // 提取字符并导出单个字符图片
                        int fontIndex = i;
                        // Not awaited: Parse returns, and the font is added, while the glyph
                        // images may still be written.
                        Task.Run(() => ExportCharacterImages(info, dirName, fontIndex));
                    }
                    Fonts.Add(info);
                }
                // 0 only means the table was walked; failed entries are skipped without notice, so
                // Fonts.Count tells how many were read.
                return 0;
            }
            catch (Exception ex)
            {
                WriteLog("Parse", ex);
                return -1;
            }
        }

        /// <summary>
        /// Decodes one index block: marker 0x5A at +0, mode at +1, filter strength at +2, JPEG
        /// offset at +3 (4 bytes), JPEG length at +7 (3 bytes), header length at +10 (2 bytes),
        /// then 256 glyph boxes of 12 bytes from +16.
        /// </summary>
        private GtfFontInfo ParseFontIndexBlock(byte[] data, uint blockPtr)
        {
            try
            {
                // The whole 4096-byte block must lie inside the file; the glyph table alone ends
                // at +16 + 256*12 = +3088.
                if (blockPtr + 4096 > data.Length) return null;
                if (data[blockPtr] != 0x5A) return null;

                var info = new GtfFontInfo
                {
                    IsValid = true,
                    EncryptMode = data[blockPtr + 1],
                    BackgroundFilterStrength = data[blockPtr + 2]
                };

                uint jpegPtr = ByteArrayHelper.ReadUInt32(ref data, (int)(blockPtr + 3));
                uint jpegLen = ByteArrayHelper.ReadUInt24(ref data, (int)(blockPtr + 7));
                info.JpegHeaderLength = ByteArrayHelper.ReadUInt16(ref data, (int)(blockPtr + 10));

                // The JPEG is copied only when offset and length are non-zero and the span ends
                // within the file; otherwise JpegData is left unset here.
                if (jpegPtr > 0 && jpegLen > 0 && jpegPtr + jpegLen <= data.Length)
                {
                    byte[] jpeg = new byte[(int)jpegLen];
                    // The copy is then handed to the repair with offset 8666 minus the JPEG start,
                    // e.g. 474 for a JPEG at 8192, and trimmed after its last FF D9 end marker.
                    Array.Copy(data, (int)jpegPtr, jpeg, 0, (int)jpegLen);

                    // 自动修复JPEG错位
                    jpeg = FixJpegDataMisalignment(jpeg, 8666 - (int)jpegPtr);

                    // 自动裁剪JPEG到干净结尾
                    int realLen = FindRealJpegLength(jpeg);
                    // FindRealJpegLength returns 0 only for an array under 2 bytes, which is then
                    // kept as it is.
                    if (realLen > 0)
                    {
                        Array.Resize(ref jpeg, realLen);
                    }

                    info.JpegData = jpeg;
                }

                // 解析256个字符框坐标
                int charBase = (int)blockPtr + 16;
                // Glyph j's box starts at block + 16 + j*12 and holds six 2-byte fields: left-top
                // X, Y, width, height, center X, Y.
                for (int j = 0; j < 256; j++)
                {
                    int charOffset = charBase + j * 12;
                    if (charOffset + 12 > data.Length) break;

                    var c = info.Characters[j];
                    c.LeftTopX = ByteArrayHelper.ReadUInt16(ref data, charOffset);
                    c.LeftTopY = ByteArrayHelper.ReadUInt16(ref data, charOffset + 2);
                    c.Width = ByteArrayHelper.ReadUInt16(ref data, charOffset + 4);
                    c.Height = ByteArrayHelper.ReadUInt16(ref data, charOffset + 6);
                    c.CenterX = ByteArrayHelper.ReadUInt16(ref data, charOffset + 8);
                    c.CenterY = ByteArrayHelper.ReadUInt16(ref data, charOffset + 10);
                    // A glyph counts as absent when the second byte of its X field is 0xFF; the
                    // builder writes 0xFFFF there for unused glyphs.
                    c.IsValid = data[charOffset + 1] != 0xFF;
                }
                return info;
            }
            catch (Exception ex)
            {
                WriteLog("ParseFontIndexBlock", ex);
                return null;
            }
        }

        /// <summary>
        /// 修复样本里的JPEG错位（去掉 0xFF 0xFF）
        /// </summary>
        private byte[] FixJpegDataMisalignment(byte[] jpegData, int misalignmentOffset)
        {
            try
            {
                // A negative offset, or one at or past the last byte, leaves the data untouched.
                if (misalignmentOffset < 0 || misalignmentOffset + 1 >= jpegData.Length)
                    return jpegData;

                // Only a doubled 0xFF at exactly that offset is removed; 1000 bytes with FF FF at
                // 474 become 998, with the old byte 476 now at 474.
                if (jpegData[misalignmentOffset] == 0xFF && jpegData[misalignmentOffset + 1] == 0xFF)
                {
                    byte[] corrected = new byte[jpegData.Length - 2];
                    Array.Copy(jpegData, 0, corrected, 0, misalignmentOffset);
                    Array.Copy(jpegData, misalignmentOffset + 2, corrected, misalignmentOffset, jpegData.Length - misalignmentOffset - 2);
                    return corrected;
                }
            }
            catch (Exception ex) { WriteLog("FixJpegDataMisalignment", ex); }
            return jpegData;
        }

        /// <summary>
        /// 从结尾往前找 EOI(FFD9)，实现和样本一致的干净JPEG
        /// </summary>
        private int FindRealJpegLength(byte[] data)
        {
            // Scans backwards so the last FF D9 pair wins; for 100 bytes with FF D9 at 90 and 91
            // the result is 92, dropping trailing padding. No pair returns the full length.
            for (int i = data.Length - 2; i >= 0; i--)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD9)
                {
                    return i + 2;
                }
            }
            return data.Length;
        }

        /// <summary>
        /// 导出单个字符图片
        /// </summary>
        private void ExportCharacterImages(GtfFontInfo info, string dir, int idx)
        {
            try
            {
                // Output goes to Desktop\GTF_Export\<input file name without
                // extension>\font_<idx>.
                string outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "GTF_Export", Path.GetFileNameWithoutExtension(this.FileName), $"font_{idx}");
                Directory.CreateDirectory(outDir);

                BitmapSource fullBmp = LoadJpegFromBytes(info.JpegData);
                // If the bytes cannot be decoded, they are saved as font_<idx>_raw.bin and no
                // glyphs are exported.
                if (fullBmp == null)
                {
                    WriteLog("LoadJpegFromBytes", new Exception("返回 null"));
                    File.WriteAllBytes(Path.Combine(outDir, $"font_{idx}_raw.bin"), info.JpegData);
                    return;
                }

                // 导出每个字符
                int charExportCount = 0;
                for (int j = 0; j < 256; j++)
                {
                    var c = info.Characters[j];
                    // Only the validity flag filters glyphs; if cropping or saving one throws, the
                    // inner catch logs it under char_<j> and the loop continues.
                    if (!c.IsValid) continue; // 只检查IsValid，不检查坐标是否为负

                    try
                    {
                        // 裁剪字符图像
                        System.Windows.Media.Imaging.CroppedBitmap croppedBmp = 
                            new System.Windows.Media.Imaging.CroppedBitmap(
                                fullBmp, 
                                new System.Windows.Int32Rect(
                                    (int)c.LeftTopX, 
                                    (int)c.LeftTopY, 
                                    (int)c.Width, 
                                    (int)c.Height
                                )
                            );

                        // 保存裁剪后的字符图像
                        string path = Path.Combine(outDir, $"char_{j:D3}.png");
                        // Names use three digits, e.g. glyph 7 becomes char_007.png.
                        SavePng(croppedBmp, path);
                        charExportCount++;
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"char_{j}", ex);
                    }
                }

                // The count is reported by wrapping it in an Exception, so it appears as that log
                // entry's message.
                WriteLog($"ExportCharacterImages font_{idx}", new Exception($"完成，共导出 {charExportCount} 个字符"));
            }
            catch (Exception ex) { WriteLog("ExportCharacterImages", ex); }
        }

        /// <summary>
        /// WPF 加载 JPEG 数据
        /// </summary>
        private BitmapSource LoadJpegFromBytes(byte[] jpeg)
        {
            try
            {
                using (var ms = new MemoryStream(jpeg))
                {
                    // OnLoad makes the decoder read all pixels before the using block disposes the
                    // MemoryStream, so the returned frame does not need the closed stream. Only
                    // the first frame is returned.
                    return new JpegBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                }
            }
            catch (Exception ex)
            {
                WriteLog("LoadJpegFromBytes", ex);
                return null;
            }
        }

        private void SavePng(BitmapSource src, string path)
        {
            using (var fs = new FileStream(path, FileMode.Create))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(src));
                encoder.Save(fs);
            }
        }

        /// <summary>
        /// Appends one timestamped line with the tag and the exception message to
        /// Desktop\GTF_Export\log.txt, creating the folder first; any failure while logging is
        /// swallowed.
        /// </summary>
        private void WriteLog(string tag, Exception ex)
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "GTF_Export"
                );
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{tag}] {ex.Message}\r\n");
            }
            catch { }
        }
        /// <summary>
        /// data must hold at least 10 bytes; a shorter array makes the indexing throw instead of
        /// returning false.
        /// </summary>
        public bool ValidateHeader(byte[] data)
        {
            for (int i = 0; i < StartCode.Length; i++)
                if (data[i] != StartCode[i])
                    return false;

            if (data[0x06] != FormatFlag)
                return false;

            for (int i = 0; i < TypeFlag.Length; i++)
                if (data[0x07 + i] != TypeFlag[i])
                    return false;

            return true;
        }

        private void SaveBitmapSourceToPng(BitmapSource src, string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Create))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(src));
                encoder.Save(fs);
            }
        }

        /// <summary>
        /// Writes a UTF-8, tab-separated table to character_table.txt in exportDir: a header row,
        /// then one row per character entry with id, validity, box and center.
        /// </summary>
        private void ExportCharacterTable(GtfFontInfo fontInfo, string exportDir)
        {
            try
            {
                // 创建字符表文件
                string tablePath = Path.Combine(exportDir, "character_table.txt");
                using (var writer = new StreamWriter(tablePath, false, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine("字符ID\t是否有效\tX坐标\tY坐标\t宽度\t高度\t中心X\t中心Y");
                    for (int i = 0; i < fontInfo.Characters.Length; i++)
                    {
                        var c = fontInfo.Characters[i];
                        writer.WriteLine($"{i}\t{c.IsValid}\t{c.LeftTopX}\t{c.LeftTopY}\t" +
                                         $"{c.Width}\t{c.Height}\t{c.CenterX}\t{c.CenterY}");
                    }
                }
            
                LogInfo($"已导出字符表到 {tablePath}");
            }
            catch (Exception ex)
            {
                LogError("导出字符表时出错: " + ex.Message);
            }
        }

        // 日志辅助方法
        private void LogError(string message)
        {
            // Unlike WriteLog, LogError and LogInfo do not create GTF_Export; if the folder is
            // missing or the write fails, the message is dropped.
            string errorLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "GTF_Export",
                "error_log.txt");

            try
            {
                File.AppendAllText(errorLogPath, $"{DateTime.Now}: {message}\n");
            }
            catch { }
        }

        private void LogInfo(string message)
        {
            string infoLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "GTF_Export",
                "info_log.txt");

            try
            {
                File.AppendAllText(infoLogPath, $"{DateTime.Now}: {message}\n");
            }
            catch { }
        }
    }
}

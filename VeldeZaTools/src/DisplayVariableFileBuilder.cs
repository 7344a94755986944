/*
 * Writes a collection of display variables, grouped by page, into one binary file and adjusts the
 * file and icon ids inside each variable's description bytes before writing. The caller adds
 * variables and optionally sets an ICL merge configuration. It then calls ResetFileId and
 * ResetMultiLangIconId to patch ids in place, and then Save. Save writes a 16-byte header and a
 * 4092-entry page index table, followed by the variable records for pages 0 to 4091 in order. Each
 * index entry packs a record count and the offset of that page's first record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DGUSUtility.Common;
using DGUSUtility.Tools;

namespace VeldeZa.Tools
{
    public class DisplayVariableFileBuilder
    {
        /// <summary>
        /// When MergeIclFiles is set, every icon-file record is pointed at BackgroundIclId.
        /// IconIclId selects which icon-file records are remapped. A nonzero IconOffsetID is added
        /// to every icon id.
        /// </summary>
        public class IclMergeConfig
        {
            public bool MergeIclFiles { get; set; }
            public ushort IconOffsetID { get; set; }
            public ushort BackgroundIclId { get; set; }
            public ushort IconIclId { get; set; }
        }

        /// <summary>
        /// The default has merging off and all ids zero. SetIclMergeConfig replaces this reference,
        /// so later changes to the passed object are seen by ResetFileId.
        /// </summary>
        private IclMergeConfig _iclMergeConfig = new IclMergeConfig();

        public DisplayVariableFileBuilder()
        {
            // These bytes are copied verbatim to the start of the saved file. All later offsets in
            // Save are counted from their length.
            StartCode = new byte[] { 0x14, 0x44, 0x47, 0x55, 0x53, 0x5F, 0x32, 0x10 };
            Variables = new List<DisplayVariableInfo>();
        }

        public byte[] StartCode { get; set; }

        public byte[] Description;

        private List<DisplayVariableInfo> Variables { get; set; }

        public void Add(DisplayVariableInfo info)
        {
            Variables.Add(info);
        }

        public void SetIclMergeConfig(IclMergeConfig config)
        {
            _iclMergeConfig = config;
        }

        /// <summary>
        /// Patches each variable's Description in place: every FileIdRecord offset receives its
        /// newly allocated id, taken from the allocator or, when merging, from the merge
        /// configuration.
        /// </summary>
        public void ResetFileId(FileIdAllocator idAllocator)
        {
            foreach (DisplayVariableInfo info in Variables)
            {
                foreach (FileIdRecord record in info.FileIdRecords)
                {
                    int allocatedId;
                    
                    // In merge mode, icon-file records skip the allocator entirely, so all icon
                    // references share the single merged ICL id.
                    if (_iclMergeConfig.MergeIclFiles && record.Type == FileIdType.IconFile)
                    {
                        allocatedId = _iclMergeConfig.BackgroundIclId;
                    }
                    else
                    {
                        allocatedId = idAllocator.GetAllocatedId(record.Type, record.OriginalId, record.FilePath);
                    }

                    // A negative id means allocation failed. The error is logged and that record's
                    // bytes are left unchanged, but the other records are still processed.
                    if (allocatedId < 0)
                    {
                        Logger.Error($"Get allocated id fail. page: {info.PageId}, type: {record.Type}, id: {record.OriginalId}");
                        continue;
                    }

                    UpdateIdInDescription(ref info.Description, record, allocatedId);
                }

                // 处理合并ICL模式下的IconIdRecord
                if (_iclMergeConfig.MergeIclFiles && _iclMergeConfig.IconOffsetID > 0)
                {
                    // Icon ids are shifted only when merging is on and the offset is nonzero.
                    // Otherwise IconIdRecords keep their original values.
                    UpdateIconIdsForMergedIcl(info);
                }
            }
        }

        /// <summary>
        /// 更新合并ICL模式下的图标ID
        /// </summary>
        private void UpdateIconIdsForMergedIcl(DisplayVariableInfo info)
        {
            // Shifts every icon id by IconOffsetID and writes the result at the record's offset.
            // Then it re-points icon-file records that referred to IconIclId at BackgroundIclId
            // and stores that id as their OriginalId. The sum wraps at 16 bits, e.g. 5 + 100 gives
            // 105.
            foreach (IconIdRecord record in info.IconIdRecords)
            {
                // 计算新ID = 原ID + 图标偏移
                ushort newId = (ushort)(record.OriginalId + _iclMergeConfig.IconOffsetID);
                // UpdatedId keeps the unclamped value, even when a one-byte field below is clamped
                // to 255. Records with masks other than 0xFF or 0xFFFF get UpdatedId but no byte
                // write.
                record.UpdatedId = newId;

                // 更新描述中的值
                if (record.Mask == 0xFF)
                {
                    if (newId > 255)
                    {
                        newId = 255;
                    }
                    ByteArrayHelper.WriteByte(ref info.Description, record.Offset, (byte)newId);
                }
                else if (record.Mask == 0xFFFF)
                {
                    ByteArrayHelper.WriteUInt16(ref info.Description, record.Offset, newId);
                }
            }

            // 更新FileIdRecords中的ICL ID
            foreach (FileIdRecord record in info.FileIdRecords)
            {
                // Because OriginalId is overwritten here, a later call no longer matches this
                // record unless IconIclId equals BackgroundIclId.
                if (record.Type == FileIdType.IconFile && record.OriginalId == _iclMergeConfig.IconIclId)
                {
                    int newId = _iclMergeConfig.BackgroundIclId;
                    UpdateIdInDescription(ref info.Description, record, newId);
                    record.OriginalId = newId;
                }
            }
        }

        /// <summary>
        /// Writes newId at record.Offset in the width given by the mask. 0xFF clamps to 255, and
        /// 0xFFFF writes the low 16 bits. Any other mask writes nothing.
        /// </summary>
        internal static void UpdateIdInDescription(ref byte[] description, FileIdRecord record, int newId)
        {
            if (record.Mask == 0xFF)
            {
                if (newId > 255)
                {
                    newId = 255;
                }
                ByteArrayHelper.WriteByte(ref description, record.Offset, (byte)newId);
            }
            else if (record.Mask == 0xFFFF)
            {
                ByteArrayHelper.WriteUInt16(ref description, record.Offset, (ushort)newId);
            }
            else if (record.Mask == 0x7F)
            {
                if (newId > 127)
                {
                    newId = 127;
                }
                byte originalByte = ByteArrayHelper.ReadByte(ref description, record.Offset);
                // The top bit of the existing byte is kept and the id fills the low seven bits,
                // e.g. original 0x85 with id 3 gives 0x83.
                byte newByte = (byte)((originalByte & 0x80) | (newId & 0x7F));
                ByteArrayHelper.WriteByte(ref description, record.Offset, newByte);
            }
        }

        /// <summary>
        /// For each icon variable whose description byte 18 is 0xA5, adds multiIconStartId to the
        /// 16-bit ids at description offsets 8 and 10, wrapping at 16 bits. Each new id is also
        /// appended as an IconIdRecord. Such descriptions must be at least 19 bytes long. Calling
        /// this twice shifts the ids twice.
        /// </summary>
        public void ResetMultiLangIconId(int multiIconStartId)
        {
            foreach (DisplayVariableInfo info in Variables)
            {
                // For multilang icon files
                if (info.Type == (byte)DGUSDisplayVariableOption.Type.Icon && info.Description[18] == 0xA5)
                {
                    ushort newId = (ushort)(ByteArrayHelper.ReadUInt16(ref info.Description, 8) + multiIconStartId);
                    ByteArrayHelper.WriteUInt16(ref info.Description, 8, newId);
                    info.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, newId));
                    // This finds the first record at offset 8, which is an earlier record if one
                    // exists and otherwise the one just appended, and sets its UpdatedId.
                    var record = info.IconIdRecords.FirstOrDefault(r => r.Offset == 8);
                    if (record != null)
                    {
                        record.UpdatedId = newId;
                    }

                    newId = (ushort)(ByteArrayHelper.ReadUInt16(ref info.Description, 10) + multiIconStartId);
                    ByteArrayHelper.WriteUInt16(ref info.Description, 10, newId);
                    info.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, newId));
                    record = info.IconIdRecords.FirstOrDefault(r => r.Offset == 10);
                    if (record != null)
                    {
                        record.UpdatedId = newId;
                    }
                }
            }
        }

        /// <summary>
        /// Creates or overwrites the file at savePath.
        /// </summary>
        public int Save(string savePath)
        {
            ushort maxId = GetMaxId();
            int dataPos = 0;
            using (BinaryWriter writer = new BinaryWriter(File.Open(savePath, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(StartCode, 0, StartCode.Length);
                dataPos += StartCode.Length;

                // The header stores the largest page id in use, 0 when there are no variables.
                BinaryWriterHelper.WriteUInt16(writer, maxId);
                dataPos += 2;

                // Six zero bytes complete a 16-byte header, so the index table starts at offset
                // 16.
                writer.Write(new byte[6]);
                dataPos += 6;

                int indexTablePos = dataPos;
                // The table holds 4092 entries of 4 bytes, 16368 bytes in all, so record data
                // begins at offset 16384.
                dataPos += 4092 * 4;

                List<int> freePageIds = new List<int>();

                // Only page ids 0 to 4091 are visited, so a variable with a larger PageId is not
                // written. Every page scans the whole list.
                for (ushort pageId = 0; pageId < 4092; pageId++)
                {
                    int count = 0;
                    int firstDataPos = 0;

                    foreach (DisplayVariableInfo variable in Variables)
                    {
                        if (variable.PageId == pageId)
                        {
                            // Records of one page are written back to back, in the order they were
                            // added.
                            int dataSize = WriteVariable(writer, variable, dataPos);
                            if (dataSize > 0)
                            {
                                count++;
                                if (count == 1)
                                {
                                    firstDataPos = dataPos;
                                }
                                dataPos += dataSize;
                            }
                        }
                    }

                    if (count > 0)
                    {
                        // The high byte holds the count, keeping only its low 8 bits, and the low
                        // 24 bits hold the offset. Three records at 16384 (0x4000) give
                        // 0x03004000.
                        uint indexValue = (uint)(((count & 0xFF) << 24) | (firstDataPos & 0xFFFFFF));
                        writer.Seek(indexTablePos + pageId * 4, SeekOrigin.Begin);
                        BinaryWriterHelper.WriteUInt32(writer, indexValue);
                        // Returns the writer to the end of the data so the next page continues
                        // from there.
                        writer.Seek(dataPos, SeekOrigin.Begin);
                    }
                    else
                    {
                        // Entries for empty pages are filled in after the data end is known.
                        freePageIds.Add(pageId);
                    }
                }

                int endOfData = dataPos;

                // 32 bytes of 0xFF follow the last record.
                for (int i = 0; i < 32; i++)
                {
                    writer.Write((byte)0xFF);
                }

                foreach (int freePageId in freePageIds)
                {
                    writer.Seek(indexTablePos + freePageId * 4, SeekOrigin.Begin);
                    // Each empty page gets count 0 and the offset of the end of the data, just
                    // before the 0xFF tail.
                    BinaryWriterHelper.WriteUInt32(writer, (uint)(endOfData & 0xFFFFFF));
                }
            }

            // Always returns 0. Failures surface as exceptions from the file and writer calls.
            return 0;
        }

        /// <summary>
        /// Page id must be 0~4091
        /// </summary>
        /// <returns></returns>
        public ushort GetMaxId()
        {
            // Returns 0 when the list is empty.
            ushort maxId = 0x0000;
            foreach (DisplayVariableInfo info in Variables)
            {
                if (maxId < info.PageId)
                {
                    maxId = info.PageId;
                }
            }

            return maxId;
        }

        public byte Mode { get; set; }

        public byte Type { get; set; }

        public ushort SP { get; set; }

        /// <summary>
        /// Description length, lead byte(0xA5) is included.
        /// </summary>
        public ushort LenDsc { get; set; }

        /// <summary>
        /// Jumping address/VP of the next command. 
        /// In the tables below, parameter $Mode (lead byte) is 0xA5, used to specify multilingual file, 
        /// and the multilingual file must contain gui.img file
        /// </summary>
        public ushort VP { get; set; }

        /// <summary>
        /// Writes a display variable to the display variable file.
        /// </summary>
        /// <param name="writer">BinaryWriter to write to.</param>
        /// <param name="info">Description variable info to write.</param>
        /// <param name="dataPos">Current data position.</param>
        /// <returns>Data size written (header 8 bytes + description length).</returns>
        private static int WriteVariable(BinaryWriter writer, DisplayVariableInfo info, int dataPos)
        {
            // Each record starts at the offset Save has computed, not at the writer's current
            // position.
            writer.Seek(dataPos, SeekOrigin.Begin);
            writer.Write(info.Mode);
            writer.Write(info.Type);
            BinaryWriterHelper.WriteUInt16(writer, info.SP);
            // LenDsc is written as stored. The returned record size is taken from the actual
            // length of the Description array.
            BinaryWriterHelper.WriteUInt16(writer, info.LenDsc);
            BinaryWriterHelper.WriteUInt16(writer, info.VP);
            writer.Write(info.Description);

            // Header: Mode(1) + Type(1) + SP(2) + LenDsc(2) + VP(2) = 8 bytes, plus description
            return 8 + info.Description.Length;
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using DGUSUtility.Common;
using DGUSUtility.Tools;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Collects the touch commands of all pages, remaps the file ids inside their TPFun bytes,
    /// and saves them as the touch file.
    /// </summary>
    public class TouchConfigFileBuilder
    {
        public TouchConfigFileBuilder()
        {
            Commands = new List<TouchCommand>();
        }

        private List<TouchCommand> Commands { get; set; }

        public void Add(TouchCommand command)
        {
            Commands.Add(command);
        }

        public void ResetFileId(FileIdAllocator idAllocator)
        {
            foreach (TouchCommand command in Commands)
            {
                foreach (FileIdRecord record in command.FileIdRecords)
                {
                    int allocatedId = idAllocator.GetAllocatedId(record.Type, record.OriginalId, record.FilePath);

                    // A negative id means the allocator has no mapping; the command keeps its old
                    // bytes and the remaining records are still processed.
                    if (allocatedId < 0)
                    {
                        Logger.Error($"Get allocated id fail. page: {command.PageId}, type: {record.Type}, id: {record.OriginalId}");
                        continue;
                    }

                    DisplayVariableFileBuilder.UpdateIdInDescription(ref command.TPFun, record, allocatedId);
                }
            }
        }

        /// <summary>
        /// File layout: the commands one after another, grouped by page (the low 10 bits of
        /// PageId) in ascending order and in the order they were added within a page. Each record
        /// is the 16-byte header PageId, Xs, Ys, Xe, Ye, NextPage, PicOn, TPCode as big-endian
        /// words, followed by TPFun. A 16-byte record of 0xFF ends the file.
        /// </summary>
        public void Save(string savePath)
        {
            // OrderBy is a stable sort, so the order inside a page is kept.
            IEnumerable<TouchCommand> ordered = Commands.OrderBy(c => c.PageId & 0x3FF);
            using (BinaryWriter writer = new BinaryWriter(File.Open(savePath, FileMode.Create, FileAccess.Write)))
            {
                foreach (TouchCommand command in ordered)
                {
                    BinaryWriterHelper.WriteUInt16(writer, command.PageId);
                    BinaryWriterHelper.WriteUInt16(writer, (ushort)command.Xs);
                    BinaryWriterHelper.WriteUInt16(writer, (ushort)command.Ys);
                    BinaryWriterHelper.WriteUInt16(writer, (ushort)command.Xe);
                    BinaryWriterHelper.WriteUInt16(writer, (ushort)command.Ye);
                    BinaryWriterHelper.WriteUInt16(writer, command.NextPage);
                    BinaryWriterHelper.WriteUInt16(writer, command.PicOn);
                    BinaryWriterHelper.WriteUInt16(writer, command.TPCode);
                    writer.Write(command.TPFun);
                }

                for (int i = 0; i < 16; i++)
                {
                    writer.Write((byte)0xFF);
                }
            }
        }
    }
}

using System.Collections.Generic;

namespace VeldeZa.Tools
{
    /// <summary>
    /// One record of the touch file: a 16-byte header of eight big-endian words (PageId, Xs, Ys,
    /// Xe, Ye, NextPage, PicOn, TPCode) followed by the TPFun bytes.
    /// </summary>
    public class TouchCommand
    {
        public TouchCommand()
        {
            TPFun = new byte[0];
            // Starts empty rather than null, so callers can add without checking.
            FileIdRecords = new List<FileIdRecord>();
        }

        /// <summary>
        /// Page the touch area belongs to in the low 10 bits; a voice id may sit above bit 10.
        /// </summary>
        public ushort PageId { get; set; }

        /// <summary>
        /// Touch rectangle. With a keying key code the callers put 0xFF00 | (KV - 1) and
        /// 0xFF00 | KV in Xs and Xe and 0 and 1 in Ys and Ye. Stored as 16-bit words.
        /// </summary>
        public int Xs { get; set; }

        public int Ys { get; set; }

        public int Xe { get; set; }

        public int Ye { get; set; }

        /// <summary>
        /// Page shown after the touch; 0xFF00 keeps the current page.
        /// </summary>
        public ushort NextPage { get; set; }

        /// <summary>
        /// Page whose image shows the pressed state; 0xFF00 means none.
        /// </summary>
        public ushort PicOn { get; set; }

        /// <summary>
        /// Touch function code, or the key value for a plain key.
        /// </summary>
        public ushort TPCode { get; set; }

        /// <summary>
        /// Function data written after the header; the callers fill it in 16-byte blocks.
        /// </summary>
        public byte[] TPFun;

        /// <summary>
        /// File ids inside TPFun (offsets relative to TPFun) to remap to their allocated ids.
        /// </summary>
        public List<FileIdRecord> FileIdRecords;
    }
}

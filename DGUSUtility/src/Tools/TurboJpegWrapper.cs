namespace DGUSUtility.Tools
{
    /// <summary>
    /// Holder of the chroma subsampling options accepted by JpegHelper.ConvertToJpeg. The
    /// encoding itself is done by JpegHelper.
    /// </summary>
    public class TurboJpegWrapper
    {
        /// <summary>
        /// Chroma subsampling of a JPEG, given by the sampling factors of the Y component; Cb and
        /// Cr always use 1x1.
        /// </summary>
        public enum TJSubsamplingOption
        {
            /// <summary>
            /// No subsampling: Y 1x1.
            /// </summary>
            Chrominance444,

            /// <summary>
            /// Chroma at a quarter of the horizontal resolution: Y 4x1.
            /// </summary>
            Chrominance411,

            /// <summary>
            /// Chroma at half the horizontal and half the vertical resolution: Y 2x2.
            /// </summary>
            Chrominance420,
        }
    }
}

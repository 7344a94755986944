using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Digital video settings. Unlike most widgets here, this type has no ND serial string.
    /// Image_Xr and Image_Yr are UInt16, so a start point can never be negative. File_Path starts
    /// as null.
    /// </summary>
    public class DDigitalVideoWidgetAttrExtends
    {
        /// <summary>
        /// A_SP_Available 
        /// </summary>
        public UInt16 SP { get; set; }
        /// <summary>
        /// A_AutoSP_Available 
        /// </summary>
        public UInt16 Auto_SP { get; set; }
        /// <summary>
        /// VP地址空间
        /// </summary>
        public UInt16 VP_Located { get; set; }
        /// <summary>
        /// A_CommunicationType
        /// </summary>
        public UInt16 Device_ID { get; set; }
        /// <summary>
        /// VP数据位数
        /// </summary>
        public UInt16 VP_Data_Type { get; set; }
        /// <summary>
        /// A_UserVP
        /// </summary>
        public UInt16 VP { get; set; }
        /// <summary>
        /// A_VPDot
        /// </summary>
        public UInt16 VP_Dp { get; set; }
        /// <summary>
        /// 绑定地址ID
        /// </summary>
        public long Bound_ID { get; set; }

        //
        // 摘要:
        //     文件类型
        public UInt16 FileType { get; set; }
        //
        // 摘要:
        //     文件地址
        public String File_Path { get; set; }
        //
        // 摘要:
        //     图片显示X轴起始点
        public UInt16 Image_Xr { get; set; }
        //
        // 摘要:
        //     图片显示Y轴起始点
        public UInt16 Image_Yr { get; set; }
        //
        // 摘要:
        //     绘图精度
        public UInt16 Image_Accuracy { get; set; }
        //
        // 摘要:
        //     存储格式
        public UInt16 Format_ID { get; set; }
        //
        // 摘要:
        //     音频频率
        public UInt16 WAE_Frequency { get; set; }
        //
        // 摘要:
        //     背景音乐静音模式
        public UInt16 IsAudioMute { get; set; }
        //
        // 摘要:
        //     数字视频帧率
        public UInt16 FPS { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the video settings. Both references start as null.
    /// </summary>
    public class DDigitalVideoWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Video-specific settings. This is null until assigned.
        /// </summary>
        public DDigitalVideoWidgetAttrExtends Extends { get; set; }
    }
}

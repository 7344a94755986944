using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// PLC virtual widget settings. This type holds only the shared serial and address block found
    /// in the other widgets, with nothing of its own. ND starts as null, and the numbers start at
    /// zero.
    /// </summary>
    public class DPLCVirtualWidgetAttrExtends
    {
        /// <summary>
        /// 序号N
        /// </summary>
        public String ND { get; set; }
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

    }
    /// <summary>
    /// Pairs the shared base settings with the address-only settings. Both references start as
    /// null.
    /// </summary>
    public class DPLCVirtualWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Address settings. This is null until assigned.
        /// </summary>
        public DPLCVirtualWidgetAttrExtends Extends { get; set; }
    }
}

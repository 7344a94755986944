using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Settings specific to the camera widget. Display_Mode and JPEG_Format default to 1 when the
    /// JSON omits them; every other property defaults to zero or null.
    /// </summary>
    public class DCameraWidgetAttrExtends
    {
        /// <summary>
        /// 序号
        /// </summary>
        public string ND { get; set; }
        /// <summary>
        /// 控件ID
        /// </summary>
        public ushort SP { get; set; }
        /// <summary>
        /// 自动分配控件ID
        /// </summary>
        public ushort Auto_SP { get; set; }
        /// <summary>
        /// VP类型
        /// </summary>
        public ushort VP_Located { get; set; }
        /// <summary>
        /// Station NO 
        /// </summary>
        public ushort Device_ID { get; set; }
        /// <summary>
        /// 变量类型
        /// </summary>
        public ushort VP_Data_Type { get; set; }
        /// <summary>
        /// 变量地址 
        /// </summary>
        public ushort VP { get; set; }
        /// <summary>
        /// 小数点位置
        /// </summary>
        public ushort VP_Dp { get; set; }
        /// <summary>
        /// 绑定ID
        /// </summary>
        public long Bound_ID { get; set; }
        /// <summary>
        /// 亮度
        /// </summary>
        public ushort ICON_Gamma { get; set; }
        /// <summary>
        /// 色彩显示（饱和度+亮度+色调）
        /// </summary>
        public ushort Filter_Set { get; set; }
        /// <summary>
        /// 摄像头页面VP地址
        /// </summary>
        public ushort VP_Page { get; set; }
        /// <summary>
        /// 摄像头接口
        /// </summary>
        public ushort EquipmentInterface { get; set; }
        /// <summary>
        /// 摄像头编号
        /// </summary>
        public ushort CameraDeviceID { get; set; }
        /// <summary>
        /// 指令传送地址
        /// </summary>
        public ushort Instruction { get; set; }
        /// <summary>
        /// 图像编辑
        /// </summary>
        public ushort MirrorImage { get; set; }
        /// <summary>
        /// 红外补光功能
        /// </summary>
        public ushort Infrared { get; set; }
        /// <summary>
        /// FSK-BUS接口摄像头FP饰盘地址
        /// </summary>
        public ushort BusAddress { get; set; }
        /// <summary>
        /// FSK_BUS接口速度
        /// </summary>
        public ushort FSKBusInterfaceSpeed { get; set; }
        /// <summary>
        /// 摄像头类型
        /// </summary>
        public ushort CameraType { get; set; }
        /// <summary>
        /// 摄像头通道
        /// </summary>
        public ushort CameraChannel { get; set; }
        /// <summary>
        /// 旋转
        /// </summary>
        public ushort Rotation { get; set; }
        /// <summary>
        /// 翻转
        /// </summary>
        public ushort Mirror { get; set; }
        /// <summary>
        /// 摄像头品牌
        /// </summary>
        public ushort CameraBrand { get; set; }
        /// <summary>
        /// 监控通道
        /// </summary>
        public ushort MainSubChannel { get; set; }
        /// <summary>
        /// IP地址传送地址
        /// </summary>
        public ushort IP_VP { get; set; }
        /// <summary>
        /// 用户名传送地址
        /// </summary>
        public ushort Username_VP { get; set; }
        /// <summary>
        /// 密码传送地址
        /// </summary>
        public ushort Password_VP { get; set; }
        /// <summary>
        /// RTSP传送地址
        /// </summary>
        public ushort CustomRTSP_VP { get; set; }
        /// <summary>
        /// 使用自定义rtsp地址
        /// </summary>
        public ushort UseCustomRTSP { get; set; }
        /// <summary>
        /// IP
        /// </summary>
        public string IP { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 自定义rtsp链接
        /// </summary>
        public string CustomRTSP { get; set; }
        /// <summary>
        /// 自动开启监控
        /// </summary>
        public ushort AutoOpen { get; set; }
        /// <summary>
        /// provided by camera
        /// </summary>
        public ushort UseRTSP { get; set; }
        /// <summary>
        /// 模拟数字型摄像头类型
        /// </summary>
        public ushort DigitalCameraType { get; set; }
        /// <summary>
        /// 图像质量
        /// </summary>
        public ushort Quality { get; set; }
        /// <summary>
        /// 显示方式: 常规显示 单色显示 反色显示
        /// </summary>
        public ushort Display_Mode { get; set; } = 1;
        /// <summary>
        /// 色彩范围 跟jpeg压缩模式有关
        /// </summary>
        public ushort JPEG_Format { get; set; } = 1;
    }
    /// <summary>
    /// Deserialization wrapper that pairs the common Base settings with the camera Extends
    /// settings.
    /// </summary>
    public class DCameraWidgetAttr
    {
        public DWidgetAttrBase Base { get; set; }
        public DCameraWidgetAttrExtends Extends { get; set; }
    }
}

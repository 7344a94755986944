namespace TalreNia.Controls
{
    /// <summary>
    /// 设备控件数据
    /// </summary>
    public class NetCommDeviceData
    {
        /// <summary>
        /// 是否启用网络模块交互信息
        /// </summary>
        public bool NetworkSwitch { get; set; }
        /// <summary>
        /// 允许上传
        /// </summary>
        public bool DataUpload { get; set; }

        /// <summary>
        /// 起始地址
        /// </summary>
        public ushort RMASpaceWordAddress { get; set; }

        /// <summary>
        /// 长度
        /// </summary>
        public ushort RMASpaceWordLength { get; set; }

        /// <summary>
        /// 数据记录是否记录
        /// </summary>
        public bool DeviceEffective { get; set; }

        /// <summary>
        /// 编码方式
        /// </summary>
        public int EncodingMethodIndex { get; set; }

        /// <summary>
        /// 产品型号
        /// </summary>
        public string ProductModel { get; set; }

        /// <summary>
        /// 文本长度
        /// </summary>
        public ushort TextLength { get; set; }

        /// <summary>
        /// 描述文本
        /// </summary>
        public string DescriptionText { get; set; }

        /// <summary>
        /// 数据上传时间乘以4秒
        /// </summary>
        public ushort TimeInterval { get; set; }

        /// <summary>
        /// 读空间起始地址
        /// </summary>
        public ushort ReadSpaceStartAddress { get; set; }

        /// <summary>
        /// 读空间长度
        /// </summary>
        public ushort ReadSpaceSize { get; set; }

        /// <summary>
        /// 写空间起始地址
        /// </summary>
        public ushort WriteSpaceStartAddress { get; set; }

        /// <summary>
        /// 写空间长度
        /// </summary>
        public ushort WriteSpaceSize { get; set; }

        /// <summary>
        /// 网络模块是否开 启远程升级接口
        /// </summary>
        public bool RemoteUpdateInterface { get; set; }

        /// <summary>
        /// 超时（秒）
        /// </summary>
        public ushort TimeoutTimer { get; set; }

        /// <summary>
        /// 检查限期设备1
        /// </summary>
        public bool UpdateDevice1 { get; set; }

        /// <summary>
        /// 设备1空间起始地址
        /// </summary>
        public uint Device1StartAddress { get; set; }

        /// <summary>
        /// 设备1空间大小
        /// </summary>
        public uint Device1SpaceSize { get; set; }

        /// <summary>
        /// 检查限期设备2
        /// </summary>
        public bool UpdateDevice2 { get; set; }

        /// <summary>
        /// 设备2空间起始地址
        /// </summary>
        public uint Device2StartAddress { get; set; }

        /// <summary>
        /// 设备2空间大小
        /// </summary>
        public uint Device2SpaceSize { get; set; }

        /// <summary>
        /// 允许远程升级 网络
        /// </summary>
        public bool RemoteUpdate { get; set; }

        /// <summary>
        /// 缓冲区数量
        /// 缓冲区0 满
        /// </summary>
        public ushort BufferNumber { get; set; }

        /// <summary>
        /// 缓冲区0 地址
        /// </summary>
        public ushort Buffer0Address { get; set; }

        /// <summary>
        /// 是否允许通讯设备备用通道
        /// </summary>
        public bool CommunicationDeviceEffective { get; set; }

        /// <summary>
        /// 通讯设备文本编码
        /// </summary>
        public int CommunicationEncodingMethodIndex { get; set; }

        /// <summary>
        /// 通讯设备文本长度
        /// </summary>
        public ushort CommunicationTextLength { get; set; }

        /// <summary>
        /// 设备类别
        /// </summary>
        public int DeviceCategoryIndex { get; set; }

        /// <summary>
        /// 工作状态
        /// </summary>
        public bool WorkingStatus { get; set; }

        /// <summary>
        /// 信号状态
        /// </summary>
        public int SignalQualityIndex { get; set; }

        /// <summary>
        /// MAC地址
        /// </summary>
        public string CommunicationDeviceMACAddress { get; set; }

        /// <summary>
        /// 描述文本
        /// </summary>
        public string CommunicationDescriptionText { get; set; }

        /// <summary>
        /// The constructor sets only the texts and the index defaults. All flags, addresses,
        /// lengths and sizes keep their type defaults of false or zero, so a new record has
        /// uploads, remote update and the backup channel switched off, with empty address ranges.
        /// </summary>
        public NetCommDeviceData()
        {
            // Text properties start as empty strings rather than null, so code that reads their
            // length or writes them out gets no null reference when a record is new and untouched.
            ProductModel = string.Empty;
            DescriptionText = string.Empty;
            CommunicationDeviceMACAddress = string.Empty;
            CommunicationDescriptionText = string.Empty;
            // The encoding and category indexes are set to zero here, which is also the default
            // value for an int. Setting them explicitly keeps every index default visible next to
            // the signal quality default.
            EncodingMethodIndex = 0;
            CommunicationEncodingMethodIndex = 0;
            DeviceCategoryIndex = 0;
            // A new record starts with signal quality index seven, not zero. This is the one index
            // whose default differs from the others. Code that treats zero as "not yet set" must
            // not rely on this property being zero.
            SignalQualityIndex = 7;
        }
    }
}

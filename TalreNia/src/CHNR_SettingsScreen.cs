namespace TalreNia.Controls
{
    /// <summary>
    /// Word addresses of the network device settings that NetCommDevice writes into its register
    /// image. NetworkConfigFileBuilder (VeldeZaTools) writes the same fields to the same addresses as
    /// literals.
    /// </summary>
    public enum CHNR_SettingsScreen
    {
        NetworkSwitch = 0x0400,
        DataUpload = 0x0401,
        RMASpaceWordAddress = 0x0402,
        RMASpaceWordLength = 0x0403,
        /// <summary>
        /// Two bytes: the enable byte, then the encoding and text length byte.
        /// </summary>
        ThisDeviceData = 0x0410,
        /// <summary>
        /// Ten bytes (five words), up to 0x0415.
        /// </summary>
        ProductModel = 0x0411,
        DescriptionText = 0x0416,
        TimeInterval = 0x0430,
        ReadSpaceStartAddress = 0x0431,
        ReadSpaceSize = 0x0432,
        WriteSpaceStartAddress = 0x0433,
        WriteSpaceSize = 0x0434,
        RemoteUpdateInterface = 0x0438,
        TimeoutTimer = 0x0439,
        /// <summary>
        /// Eight bytes (four words), up to 0x043D.
        /// </summary>
        RemoteUpdateDevice1Parameter = 0x043A,
        /// <summary>
        /// Eight bytes (four words), up to 0x0441.
        /// </summary>
        RemoteUpdateDevice2Parameter = 0x043E,
        RemoteUpdateControl = 0x044A,
        CommunicationDeviceData = 0x0480,
        /// <summary>
        /// Six MAC bytes and two zero bytes (four words), up to 0x0485.
        /// </summary>
        CommunicationDeviceMACAddress = 0x0482,
        CommunicationDescriptionText = 0x0486,
        CommunicationDeviceParameterWORD1 = 0x0490,
        CommunicationDeviceParameterBYTE = 0x0494,
        /// <summary>
        /// Only the high byte of this word is written.
        /// </summary>
        CommunicationDeviceParameterWORD2 = 0x0499,
    }
}

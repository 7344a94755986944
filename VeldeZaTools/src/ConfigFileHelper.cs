using System;
using System.IO;
using static DGUSUtility.Tools.ByteArrayHelper;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Reads and writes the device .cfg file edited by ConfigFileGenerator.
    ///
    /// The file is a register image of 52 words (104 bytes). Word address n sits at byte n * 2,
    /// high byte first; every setting has its own word, in the order the generator reads and
    /// writes them (each enable flag comes before the values it governs):
    /// 0x00 CrcCheck                 0x01 LoadInitFile             0x02 AutoUpload
    /// 0x03 TouchSound               0x04 BacklightStandby         0x05 Rotation
    /// 0x06 WaeAddress               0x07 IclAddress               0x08 ReportPointRate
    /// 0x09-0x0A BaudRate (two words, high word first)             0x0B BuzzOrMusic
    /// 0x0C Brightness               0x0D StandbyBrightness        0x0E WakeupTime
    /// 0x0F SetInitFileId            0x10 InitFileId               0x11 EnableTouchSetting
    /// 0x12 TouchScreenType          0x13 ResistiveScreenTest      0x14 XDataSelect
    /// 0x15 YDataSelect              0x16 XYSwap                   0x17 TouchSensitivity
    /// 0x18 FreqRange                0x19 EnableBuzzSetting        0x1A BuzzFreq
    /// 0x1B BuzzFreqDuty             0x1C BuzzFreqDiv2             0x1D BuzzTime
    /// 0x1E EnableClockSetting       0x1F ClockOutput              0x20 ClockOutputFreq
    /// 0x21 EnableResolutionSetting  0x22-0x29 ResolutionSetting (16 bytes as stored)
    /// 0x2A EnableSystemClockSetting 0x2B SystemClockValue         0x2C EnableLoadSetting
    /// 0x2D-0x30 FolderName (8 bytes as stored)                    0x31 EnableDelaySet
    /// 0x32 DelayTime                0x33 SystemSetting
    /// </summary>
    public class ConfigFileHelper
    {
        /// <summary>
        /// Size of the image in bytes.
        /// </summary>
        private const int FileLength = 0x34 * 2;

        private const int CrcCheckOffset = 0x00 * 2;
        private const int LoadInitFileOffset = 0x01 * 2;
        private const int AutoUploadOffset = 0x02 * 2;
        private const int TouchSoundOffset = 0x03 * 2;
        private const int BacklightStandbyOffset = 0x04 * 2;
        private const int RotationOffset = 0x05 * 2;
        private const int WaeAddressOffset = 0x06 * 2;
        private const int IclAddressOffset = 0x07 * 2;
        private const int ReportPointRateOffset = 0x08 * 2;
        private const int BaudRateOffset = 0x09 * 2;
        private const int BuzzOrMusicOffset = 0x0B * 2;
        private const int BrightnessOffset = 0x0C * 2;
        private const int StandbyBrightnessOffset = 0x0D * 2;
        private const int WakeupTimeOffset = 0x0E * 2;
        private const int SetInitFileIdOffset = 0x0F * 2;
        private const int InitFileIdOffset = 0x10 * 2;
        private const int EnableTouchSettingOffset = 0x11 * 2;
        private const int TouchScreenTypeOffset = 0x12 * 2;
        private const int ResistiveScreenTestOffset = 0x13 * 2;
        private const int XDataSelectOffset = 0x14 * 2;
        private const int YDataSelectOffset = 0x15 * 2;
        private const int XYSwapOffset = 0x16 * 2;
        private const int TouchSensitivityOffset = 0x17 * 2;
        private const int FreqRangeOffset = 0x18 * 2;
        private const int EnableBuzzSettingOffset = 0x19 * 2;
        private const int BuzzFreqOffset = 0x1A * 2;
        private const int BuzzFreqDutyOffset = 0x1B * 2;
        private const int BuzzFreqDiv2Offset = 0x1C * 2;
        private const int BuzzTimeOffset = 0x1D * 2;
        private const int EnableClockSettingOffset = 0x1E * 2;
        private const int ClockOutputOffset = 0x1F * 2;
        private const int ClockOutputFreqOffset = 0x20 * 2;
        private const int EnableResolutionSettingOffset = 0x21 * 2;
        private const int ResolutionSettingOffset = 0x22 * 2;
        private const int EnableSystemClockSettingOffset = 0x2A * 2;
        private const int SystemClockValueOffset = 0x2B * 2;
        private const int EnableLoadSettingOffset = 0x2C * 2;
        private const int FolderNameOffset = 0x2D * 2;
        private const int EnableDelaySetOffset = 0x31 * 2;
        private const int DelayTimeOffset = 0x32 * 2;
        private const int SystemSettingOffset = 0x33 * 2;

        private const int ResolutionSettingLength = 16;
        private const int FolderNameLength = 8;

        public ConfigFileHelper()
        {
            ResolutionSetting = new byte[ResolutionSettingLength];
            FolderName = new byte[FolderNameLength];
            // The generator writes 22 whenever no initial file id is set.
            InitFileId = 22;
        }

        /// <summary>
        /// 0 or 1.
        /// </summary>
        public int CrcCheck { get; set; }

        /// <summary>
        /// 0 or 1.
        /// </summary>
        public int LoadInitFile { get; set; }

        /// <summary>
        /// 0 or 1.
        /// </summary>
        public int AutoUpload { get; set; }

        /// <summary>
        /// 0 or 1.
        /// </summary>
        public int TouchSound { get; set; }

        /// <summary>
        /// 0 or 1.
        /// </summary>
        public int BacklightStandby { get; set; }

        /// <summary>
        /// Display rotation index: 0 = 0°, 1 = 90°, 2 = 180°, 3 = 270°.
        /// </summary>
        public int Rotation { get; set; }

        public int WaeAddress { get; set; }

        public int IclAddress { get; set; }

        /// <summary>
        /// Touch report rate in Hz.
        /// </summary>
        public int ReportPointRate { get; set; }

        /// <summary>
        /// Serial baud rate; the only setting stored in two words.
        /// </summary>
        public int BaudRate { get; set; }

        /// <summary>
        /// 0 = buzzer, 1 = music.
        /// </summary>
        public int BuzzOrMusic { get; set; }

        public int Brightness { get; set; }

        public int StandbyBrightness { get; set; }

        public int WakeupTime { get; set; }

        /// <summary>
        /// 0 or 1: whether InitFileId is set.
        /// </summary>
        public int SetInitFileId { get; set; }

        public int InitFileId { get; set; }

        /// <summary>
        /// 0 or 1: whether the touch settings below are applied.
        /// </summary>
        public int EnableTouchSetting { get; set; }

        /// <summary>
        /// Index of the touch screen type, 0 to 9.
        /// </summary>
        public int TouchScreenType { get; set; }

        /// <summary>
        /// 0 = no resistive screen test, 1 = test.
        /// </summary>
        public int ResistiveScreenTest { get; set; }

        /// <summary>
        /// 0 or 1.
        /// </summary>
        public int XDataSelect { get; set; }

        /// <summary>
        /// 0 or 1.
        /// </summary>
        public int YDataSelect { get; set; }

        /// <summary>
        /// 0 = no swap, 1 = swap X and Y.
        /// </summary>
        public int XYSwap { get; set; }

        public int TouchSensitivity { get; set; }

        public int FreqRange { get; set; }

        /// <summary>
        /// 0 or 1: whether the buzzer settings below are applied.
        /// </summary>
        public int EnableBuzzSetting { get; set; }

        public int BuzzFreq { get; set; }

        public int BuzzFreqDuty { get; set; }

        public int BuzzFreqDiv2 { get; set; }

        public int BuzzTime { get; set; }

        /// <summary>
        /// 0 or 1: whether the clock settings below are applied.
        /// </summary>
        public int EnableClockSetting { get; set; }

        /// <summary>
        /// 0 or 1.
        /// </summary>
        public int ClockOutput { get; set; }

        public int ClockOutputFreq { get; set; }

        /// <summary>
        /// 0 or 1: whether ResolutionSetting is applied.
        /// </summary>
        public int EnableResolutionSetting { get; set; }

        /// <summary>
        /// The 16-byte resolution block, stored as is: bytes 0-1 are the 0x5A 0xA5 header and bytes
        /// 2-15 the payload of a Settings.ini category. Callers fill the array in place.
        /// </summary>
        public byte[] ResolutionSetting { get; }

        /// <summary>
        /// 0 or 1: whether SystemClockValue is applied.
        /// </summary>
        public int EnableSystemClockSetting { get; set; }

        /// <summary>
        /// Index of the system clock choice, 0 to 3.
        /// </summary>
        public int SystemClockValue { get; set; }

        /// <summary>
        /// 0 or 1: whether FolderName is applied.
        /// </summary>
        public int EnableLoadSetting { get; set; }

        /// <summary>
        /// The 8-byte folder name, NUL padded, stored as is. Callers fill the array in place.
        /// </summary>
        public byte[] FolderName { get; }

        /// <summary>
        /// 0 or 1: whether DelayTime is applied.
        /// </summary>
        public int EnableDelaySet { get; set; }

        public int DelayTime { get; set; }

        /// <summary>
        /// Bit mask of the eight "system setting 2" options: bit i set means option i is selected.
        /// </summary>
        public int SystemSetting { get; set; }

        /// <summary>
        /// Reads the settings from an image written by ValidateAndSave. Values are taken as stored,
        /// without range checks. A file shorter than the image throws InvalidDataException.
        /// </summary>
        public void Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < FileLength)
            {
                throw new InvalidDataException($"{path} holds {data.Length} bytes; a config file holds {FileLength}.");
            }

            CrcCheck = ReadUInt16(ref data, CrcCheckOffset);
            LoadInitFile = ReadUInt16(ref data, LoadInitFileOffset);
            AutoUpload = ReadUInt16(ref data, AutoUploadOffset);
            TouchSound = ReadUInt16(ref data, TouchSoundOffset);
            BacklightStandby = ReadUInt16(ref data, BacklightStandbyOffset);
            Rotation = ReadUInt16(ref data, RotationOffset);
            WaeAddress = ReadUInt16(ref data, WaeAddressOffset);
            IclAddress = ReadUInt16(ref data, IclAddressOffset);
            ReportPointRate = ReadUInt16(ref data, ReportPointRateOffset);
            // A stored value above int.MaxValue comes back negative and is refused on save.
            BaudRate = (int)ReadUInt32(ref data, BaudRateOffset);
            BuzzOrMusic = ReadUInt16(ref data, BuzzOrMusicOffset);
            Brightness = ReadUInt16(ref data, BrightnessOffset);
            StandbyBrightness = ReadUInt16(ref data, StandbyBrightnessOffset);
            WakeupTime = ReadUInt16(ref data, WakeupTimeOffset);
            SetInitFileId = ReadUInt16(ref data, SetInitFileIdOffset);
            InitFileId = ReadUInt16(ref data, InitFileIdOffset);
            EnableTouchSetting = ReadUInt16(ref data, EnableTouchSettingOffset);
            TouchScreenType = ReadUInt16(ref data, TouchScreenTypeOffset);
            ResistiveScreenTest = ReadUInt16(ref data, ResistiveScreenTestOffset);
            XDataSelect = ReadUInt16(ref data, XDataSelectOffset);
            YDataSelect = ReadUInt16(ref data, YDataSelectOffset);
            XYSwap = ReadUInt16(ref data, XYSwapOffset);
            TouchSensitivity = ReadUInt16(ref data, TouchSensitivityOffset);
            FreqRange = ReadUInt16(ref data, FreqRangeOffset);
            EnableBuzzSetting = ReadUInt16(ref data, EnableBuzzSettingOffset);
            BuzzFreq = ReadUInt16(ref data, BuzzFreqOffset);
            BuzzFreqDuty = ReadUInt16(ref data, BuzzFreqDutyOffset);
            BuzzFreqDiv2 = ReadUInt16(ref data, BuzzFreqDiv2Offset);
            BuzzTime = ReadUInt16(ref data, BuzzTimeOffset);
            EnableClockSetting = ReadUInt16(ref data, EnableClockSettingOffset);
            ClockOutput = ReadUInt16(ref data, ClockOutputOffset);
            ClockOutputFreq = ReadUInt16(ref data, ClockOutputFreqOffset);
            EnableResolutionSetting = ReadUInt16(ref data, EnableResolutionSettingOffset);
            Array.Copy(data, ResolutionSettingOffset, ResolutionSetting, 0, ResolutionSettingLength);
            EnableSystemClockSetting = ReadUInt16(ref data, EnableSystemClockSettingOffset);
            SystemClockValue = ReadUInt16(ref data, SystemClockValueOffset);
            EnableLoadSetting = ReadUInt16(ref data, EnableLoadSettingOffset);
            Array.Copy(data, FolderNameOffset, FolderName, 0, FolderNameLength);
            EnableDelaySet = ReadUInt16(ref data, EnableDelaySetOffset);
            DelayTime = ReadUInt16(ref data, DelayTimeOffset);
            SystemSetting = ReadUInt16(ref data, SystemSettingOffset);
        }

        /// <summary>
        /// Checks every setting, then writes the image to path. Flags must be 0 or 1, choice
        /// indexes must name one of their choices, SystemSetting must fit its eight bits and every
        /// other number must fit its word (BaudRate: 0 to int.MaxValue). The first value out of
        /// range throws ArgumentOutOfRangeException naming the setting, and nothing is written.
        /// </summary>
        public void ValidateAndSave(string path)
        {
            CheckRange(nameof(CrcCheck), CrcCheck, 0, 1);
            CheckRange(nameof(LoadInitFile), LoadInitFile, 0, 1);
            CheckRange(nameof(AutoUpload), AutoUpload, 0, 1);
            CheckRange(nameof(TouchSound), TouchSound, 0, 1);
            CheckRange(nameof(BacklightStandby), BacklightStandby, 0, 1);
            CheckRange(nameof(Rotation), Rotation, 0, 3);
            CheckRange(nameof(WaeAddress), WaeAddress, 0, ushort.MaxValue);
            CheckRange(nameof(IclAddress), IclAddress, 0, ushort.MaxValue);
            CheckRange(nameof(ReportPointRate), ReportPointRate, 0, ushort.MaxValue);
            CheckRange(nameof(BaudRate), BaudRate, 0, int.MaxValue);
            CheckRange(nameof(BuzzOrMusic), BuzzOrMusic, 0, 1);
            CheckRange(nameof(Brightness), Brightness, 0, ushort.MaxValue);
            CheckRange(nameof(StandbyBrightness), StandbyBrightness, 0, ushort.MaxValue);
            CheckRange(nameof(WakeupTime), WakeupTime, 0, ushort.MaxValue);
            CheckRange(nameof(SetInitFileId), SetInitFileId, 0, 1);
            CheckRange(nameof(InitFileId), InitFileId, 0, ushort.MaxValue);
            CheckRange(nameof(EnableTouchSetting), EnableTouchSetting, 0, 1);
            CheckRange(nameof(TouchScreenType), TouchScreenType, 0, 9);
            CheckRange(nameof(ResistiveScreenTest), ResistiveScreenTest, 0, 1);
            CheckRange(nameof(XDataSelect), XDataSelect, 0, 1);
            CheckRange(nameof(YDataSelect), YDataSelect, 0, 1);
            CheckRange(nameof(XYSwap), XYSwap, 0, 1);
            CheckRange(nameof(TouchSensitivity), TouchSensitivity, 0, ushort.MaxValue);
            CheckRange(nameof(FreqRange), FreqRange, 0, ushort.MaxValue);
            CheckRange(nameof(EnableBuzzSetting), EnableBuzzSetting, 0, 1);
            CheckRange(nameof(BuzzFreq), BuzzFreq, 0, ushort.MaxValue);
            CheckRange(nameof(BuzzFreqDuty), BuzzFreqDuty, 0, ushort.MaxValue);
            CheckRange(nameof(BuzzFreqDiv2), BuzzFreqDiv2, 0, ushort.MaxValue);
            CheckRange(nameof(BuzzTime), BuzzTime, 0, ushort.MaxValue);
            CheckRange(nameof(EnableClockSetting), EnableClockSetting, 0, 1);
            CheckRange(nameof(ClockOutput), ClockOutput, 0, 1);
            CheckRange(nameof(ClockOutputFreq), ClockOutputFreq, 0, ushort.MaxValue);
            CheckRange(nameof(EnableResolutionSetting), EnableResolutionSetting, 0, 1);
            CheckRange(nameof(EnableSystemClockSetting), EnableSystemClockSetting, 0, 1);
            CheckRange(nameof(SystemClockValue), SystemClockValue, 0, 3);
            CheckRange(nameof(EnableLoadSetting), EnableLoadSetting, 0, 1);
            CheckRange(nameof(EnableDelaySet), EnableDelaySet, 0, 1);
            CheckRange(nameof(DelayTime), DelayTime, 0, ushort.MaxValue);
            CheckRange(nameof(SystemSetting), SystemSetting, 0, byte.MaxValue);

            byte[] data = new byte[FileLength];
            WriteUInt16(ref data, CrcCheckOffset, (ushort)CrcCheck);
            WriteUInt16(ref data, LoadInitFileOffset, (ushort)LoadInitFile);
            WriteUInt16(ref data, AutoUploadOffset, (ushort)AutoUpload);
            WriteUInt16(ref data, TouchSoundOffset, (ushort)TouchSound);
            WriteUInt16(ref data, BacklightStandbyOffset, (ushort)BacklightStandby);
            WriteUInt16(ref data, RotationOffset, (ushort)Rotation);
            WriteUInt16(ref data, WaeAddressOffset, (ushort)WaeAddress);
            WriteUInt16(ref data, IclAddressOffset, (ushort)IclAddress);
            WriteUInt16(ref data, ReportPointRateOffset, (ushort)ReportPointRate);
            WriteUInt32(ref data, BaudRateOffset, (uint)BaudRate);
            WriteUInt16(ref data, BuzzOrMusicOffset, (ushort)BuzzOrMusic);
            WriteUInt16(ref data, BrightnessOffset, (ushort)Brightness);
            WriteUInt16(ref data, StandbyBrightnessOffset, (ushort)StandbyBrightness);
            WriteUInt16(ref data, WakeupTimeOffset, (ushort)WakeupTime);
            WriteUInt16(ref data, SetInitFileIdOffset, (ushort)SetInitFileId);
            WriteUInt16(ref data, InitFileIdOffset, (ushort)InitFileId);
            WriteUInt16(ref data, EnableTouchSettingOffset, (ushort)EnableTouchSetting);
            WriteUInt16(ref data, TouchScreenTypeOffset, (ushort)TouchScreenType);
            WriteUInt16(ref data, ResistiveScreenTestOffset, (ushort)ResistiveScreenTest);
            WriteUInt16(ref data, XDataSelectOffset, (ushort)XDataSelect);
            WriteUInt16(ref data, YDataSelectOffset, (ushort)YDataSelect);
            WriteUInt16(ref data, XYSwapOffset, (ushort)XYSwap);
            WriteUInt16(ref data, TouchSensitivityOffset, (ushort)TouchSensitivity);
            WriteUInt16(ref data, FreqRangeOffset, (ushort)FreqRange);
            WriteUInt16(ref data, EnableBuzzSettingOffset, (ushort)EnableBuzzSetting);
            WriteUInt16(ref data, BuzzFreqOffset, (ushort)BuzzFreq);
            WriteUInt16(ref data, BuzzFreqDutyOffset, (ushort)BuzzFreqDuty);
            WriteUInt16(ref data, BuzzFreqDiv2Offset, (ushort)BuzzFreqDiv2);
            WriteUInt16(ref data, BuzzTimeOffset, (ushort)BuzzTime);
            WriteUInt16(ref data, EnableClockSettingOffset, (ushort)EnableClockSetting);
            WriteUInt16(ref data, ClockOutputOffset, (ushort)ClockOutput);
            WriteUInt16(ref data, ClockOutputFreqOffset, (ushort)ClockOutputFreq);
            WriteUInt16(ref data, EnableResolutionSettingOffset, (ushort)EnableResolutionSetting);
            Array.Copy(ResolutionSetting, 0, data, ResolutionSettingOffset, ResolutionSettingLength);
            WriteUInt16(ref data, EnableSystemClockSettingOffset, (ushort)EnableSystemClockSetting);
            WriteUInt16(ref data, SystemClockValueOffset, (ushort)SystemClockValue);
            WriteUInt16(ref data, EnableLoadSettingOffset, (ushort)EnableLoadSetting);
            Array.Copy(FolderName, 0, data, FolderNameOffset, FolderNameLength);
            WriteUInt16(ref data, EnableDelaySetOffset, (ushort)EnableDelaySet);
            WriteUInt16(ref data, DelayTimeOffset, (ushort)DelayTime);
            WriteUInt16(ref data, SystemSettingOffset, (ushort)SystemSetting);

            File.WriteAllBytes(path, data);
        }

        private static void CheckRange(string name, int value, int min, int max)
        {
            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException(name, value, $"{name} must be between {min} and {max}.");
            }
        }
    }
}

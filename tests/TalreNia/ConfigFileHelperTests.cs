using System;
using System.IO;
using System.Linq;
using System.Text;
using DGUS.Tests.VeldeZaTools;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.TalreNia
{
    /// <summary>
    /// The .cfg file of ConfigFileGenerator: the generator fills a ConfigFileHelper from its form,
    /// saves it with ValidateAndSave and opens a file with Load.
    /// </summary>
    public class ConfigFileHelperTests
    {
        [Fact]
        public void SavedSettingsLoadBackIntoANewHelper()
        {
            // Distinct values where the range allows, so two settings sharing a word would show.
            var saved = new ConfigFileHelper
            {
                CrcCheck = 1, LoadInitFile = 0, AutoUpload = 1, TouchSound = 0, BacklightStandby = 1,
                Rotation = 3, WaeAddress = 0x1234, IclAddress = 0x2345, ReportPointRate = 120, BaudRate = 115200,
                BuzzOrMusic = 1, Brightness = 100, StandbyBrightness = 30, WakeupTime = 1000,
                SetInitFileId = 1, InitFileId = 33, EnableTouchSetting = 1, TouchScreenType = 7,
                ResistiveScreenTest = 1, XDataSelect = 0, YDataSelect = 1, XYSwap = 1, TouchSensitivity = 41,
                FreqRange = 42, EnableBuzzSetting = 1, BuzzFreq = 4000, BuzzFreqDuty = 43, BuzzFreqDiv2 = 44,
                BuzzTime = 45, EnableClockSetting = 1, ClockOutput = 1, ClockOutputFreq = 46,
                EnableResolutionSetting = 1, EnableSystemClockSetting = 1, SystemClockValue = 2,
                EnableLoadSetting = 1, EnableDelaySet = 1, DelayTime = 47, SystemSetting = 0xA5,
            };
            // As the generator fills them: the 5A A5 header before the INI bytes, the UTF-8 name.
            new byte[] { 0x5A, 0xA5, 0x03, 0x20, 0x01, 0xE0, 0x0F }.CopyTo(saved.ResolutionSetting, 0);
            Encoding.UTF8.GetBytes("LOAD1").CopyTo(saved.FolderName, 0);

            using (var dir = new TempDir())
            {
                saved.ValidateAndSave(dir.File("T5L.cfg"));
                byte[] file = File.ReadAllBytes(dir.File("T5L.cfg"));
                Assert.Equal(104, file.Length);
                // The baud rate takes words 0x09-0x0A, high word first.
                Assert.Equal(new byte[] { 0x00, 0x01, 0xC2, 0x00 }, file.Skip(0x09 * 2).Take(4).ToArray());

                var loaded = new ConfigFileHelper();
                loaded.Load(dir.File("T5L.cfg"));
                foreach (var p in typeof(ConfigFileHelper).GetProperties())
                {
                    object expected = p.GetValue(saved), actual = p.GetValue(loaded);
                    Assert.True(expected is byte[] bytes ? bytes.SequenceEqual((byte[])actual) : expected.Equals(actual), p.Name);
                }
            }
        }

        [Theory]
        [InlineData("CrcCheck", 2)]
        [InlineData("Rotation", 4)]
        [InlineData("TouchScreenType", -1)] // a combo box with nothing selected
        [InlineData("SystemClockValue", 4)]
        [InlineData("WaeAddress", 0x10000)]
        [InlineData("BaudRate", -1)]
        [InlineData("SystemSetting", 0x100)]
        public void SettingOutOfRangeIsRefusedAndNothingIsWritten(string setting, int value)
        {
            var helper = new ConfigFileHelper();
            typeof(ConfigFileHelper).GetProperty(setting).SetValue(helper, value);
            using (var dir = new TempDir())
            {
                var ex = Assert.Throws<ArgumentOutOfRangeException>(() => helper.ValidateAndSave(dir.File("T5L.cfg")));
                Assert.Equal(setting, ex.ParamName);
                Assert.False(File.Exists(dir.File("T5L.cfg")));
            }
        }
    }
}

using DGUSUtility.Common;
using Xunit;

namespace DGUS.Tests.Utility
{
    [Collection("GlobalParameters")]
    public class GlobalParametersTests
    {
        [Fact]
        public void ValueSetUnderOneNameIsReadUnderItsAlias()
        {
            // The simulator's start sets ViewMode; the widgets read the same flag as AppMode.
            GlobalParameters.SetIntParam(GlobalParamType.ViewMode, 1);
            Assert.Equal(1, GlobalParameters.GetIntParam(GlobalParamType.AppMode));
            Assert.Equal((int)GlobalParameters.ApplicationMode.Simulator, GlobalParameters.GetIntParam(GlobalParamType.ApplicationMode));
            // The core reads the same flag as DPageSwitch: 1 plays the boot animation.
            Assert.Equal(1, GlobalParameters.GetIntParam(GlobalParamType.DPageSwitch));

            // The compile sets jpg_save_pram; the ICL builder reads ICON_JPEG_QUALITY.
            GlobalParameters.SetIntParam(GlobalParamType.jpg_save_pram, 85);
            Assert.Equal(85, GlobalParameters.GetIntParam(GlobalParamType.ICON_JPEG_QUALITY, 75));

            GlobalParameters.SetParam(GlobalParamType.ProjectDir, "/proj");
            Assert.Equal("/proj", GlobalParameters.GetParam(GlobalParamType.WORK_DIR));
        }

        [Fact]
        public void UnsetEmptyOrNonNumericSettingGivesTheDefault()
        {
            Assert.Equal(7, GlobalParameters.GetIntParam(GlobalParamType.ICON_MAX_SIZE, 7));
            Assert.Null(GlobalParameters.GetParam(GlobalParamType.ICON_MAX_SIZE));

            GlobalParameters.SetParam(GlobalParamType.CurrentPageId, "abc");
            Assert.Equal(3, GlobalParameters.GetIntParam(GlobalParamType.CurrentPageId, 3));

            GlobalParameters.SetParam(GlobalParamType.CurrentPageId, "");
            Assert.Equal("x", GlobalParameters.GetParam(GlobalParamType.CurrentPageId, "x"));
        }
    }
}

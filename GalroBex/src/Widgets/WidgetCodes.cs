using DGUSUtility.Common;

namespace GalroBex.Widgets
{
    /// <summary>
    /// Mode byte of a ShowFile record (DisplayVariableInfo.Mode): 0x5A marks a display variable.
    /// </summary>
    public enum VPMode : byte
    {
        RW_REGISTER = 0x5A,
    }

    public enum CommandType : byte
    {
        BASIC_GRAPHICS_CONTROL = (byte)VPMode.RW_REGISTER,
    }

    /// <summary>
    /// Type byte of a ShowFile record (DisplayVariableInfo.Type), the kind of display variable.
    /// </summary>
    public enum VPType : byte
    {
        VariableIconDisplay = 0x00,
        LiveBasicVariableDisplay = 0x10,
        StringDisplay = 0x11,
        DynamicCurve = 0x20,
        BasicGraphics = 0x21,
    }

    public enum DataType : byte
    {
        DynamicCurveWidget = (byte)VPType.DynamicCurve,
    }

    public enum DisplayVariableType : byte
    {
        BasicGraphicsControl = (byte)VPType.BasicGraphics,
    }

    /// <summary>
    /// The cmd of DWidget.NotifyHandler, the codes of DWidgetCommand: a bitmap keyboard
    /// ("page:x:y") is a compiled UIC keyboard, an icon keyboard ("page:x:y:x1:y1:x2:y2") a popup
    /// cut from a page.
    /// </summary>
    public enum DWidgetHandlerType
    {
        HandlerType_ShowBMPKeyboard = (int)DWidgetCommand.OpenUICKeyboard,
        HandlerType_HideBMPKeyboard = (int)DWidgetCommand.CloseUICKeyboard,
        HandlerType_ShowIconKeyboard = (int)DWidgetCommand.OpenDialog,
        HandlerType_HideIconKeyboard = (int)DWidgetCommand.CloseDialog,
    }

    /// <summary>
    /// A keyboard-show command that DWidget.NotifyHandler drops while input runs. It is none of
    /// the DWidgetCommand codes: the KeyboardEntry widget starts input before it sends its own
    /// show command, which must still get through.
    /// </summary>
    public enum EventCommand
    {
        CMD_KEYBOARD_SHOW,
    }

    /// <summary>
    /// Values of the mode flag GlobalParamType.RunMode: the project runs in the simulator.
    /// </summary>
    public enum RunMode
    {
        RUN = (int)GlobalParameters.ApplicationMode.Simulator,
    }

    public enum AppModeType
    {
        Preview = (int)GlobalParameters.ApplicationMode.Simulator,
    }
}

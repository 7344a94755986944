using GalroBex.Attribute;

namespace GalroBex.Widgets
{
    //控件交互命令数值
    public enum DWidgetCommand
    {
        /// <summary>
        /// The values are fixed command codes. Renumbering them changes the meaning of stored
        /// commands.
        /// </summary>
        SwitchPage = 0x01,//指令01,跳转页面
        OpenUICKeyboard = 0x02,//打开DUGS键盘,02
        CloseUICKeyboard = 0x03,//关闭DUGS键盘
        OpenDialog = 0x04,// 打开弹窗
        CloseDialog = 0x05,//关闭弹窗
    }

    //控件归类
    public enum DWidgetClassification
    {
        /// <summary>
        /// Display comes first and therefore has the default value 0.
        /// </summary>
        Display,//显示控件
        Touch,//触摸控件
    }

    //控件显示模式
    public enum DWidgetDisplayMode
    {
        Default,//默认效果
        Thumbnail,//预览效果
    }

}

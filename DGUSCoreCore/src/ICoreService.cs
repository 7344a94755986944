/*
 * Declares the operations a front end calls on a project core with no GUI of its own: starting up
 * and cleaning up, opening, creating, saving and compiling a project, creating display layers
 * drawn onto a WPF Canvas, and managing pages, keyboards, UIC fonts, slide-icon pages and the
 * widget nodes on a page. Most methods report a status as an int and hand back data through return
 * values or out parameters. Page and widget calls are addressed by a displayId, the same kind of
 * screen id that ReleaseDisplay takes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using VeldeZa.Tools;

namespace DGUSCore.Core
{
    /// <summary>
    /// 工程节点-核心服务
    /// 非GUI主体，可用于cli终端
    /// </summary>
    public interface ICoreService
    {
        /// <summary>
        /// Takes a project directory, whereas OpenProject takes a path to a project file.
        /// </summary>
        public void Initial(string projectDir);

        public void Cleanup();


        #region 工程文件
        /// <summary>
        /// 打开工程，打开的工程的个数与文件的个数一致，不存在的工程文件无法打开
        /// </summary>
        /// <param name="projectPath"></param>
        public int OpenProject(string projectPath);
        public int SetCustomAddressUpdateFlag(bool flag);

        /// <summary>
        /// Needs a screen resolution and a target directory, matching ScreenWidth and ScreenHeight
        /// for the global screen size.
        /// </summary>
        public int NewProject(int width, int height,string projectDir);

        public int CloseProject();

        public bool IsProjectOpened();

        /// <summary>
        /// 保存已经打开的工程
        /// </summary>
        public int SaveProject();

        /// <summary>
        /// 工程另存为到某个文件路径中，如果新文件路径已经存在，会自动在文件名后加数字处理。
        /// </summary>
        /// <param name="tarPath"></param>
        /// <param name="openNew"></param>
        public int SaveAsProject(string tarPath, bool openNew);

        /// <summary>
        /// 获取当前工程路径
        /// </summary>
        public string ProjectPath();

        /// <summary>
        /// 获取全局屏幕宽度
        /// </summary>
        public int ScreenWidth();

        /// <summary>
        /// 获取全局屏幕高度
        /// </summary>
        public int ScreenHeight();

        /// <summary>
        /// 编译工程，对所有文件进行编译。
        /// </summary>
        public int CompileProject();
        #endregion

        #region 显示层

        public int ModifyProjectResolution(int width, int height);

        /// <summary>
        /// The nullable return lets an implementation report that no match exists without reserving
        /// one ushort value for that case.
        /// </summary>
        public ushort? FindTargetVPInProject(long targetID);
        public string FindTargetDescriptorInProject(long targetID);

        /// <summary>
        /// Both the old and the new size are passed, so the caller supplies the size the page is
        /// changing from.
        /// </summary>
        public int ModifyPageResolution(DPageInfo pageInfo, int oldWidth, int oldHeight, int width, int height);

        public int GetMinPageid();
        public int SetBootAnimation(DBootAnimation animationInfo);//name=入口动画名称，video=播放视频文件名称，fadein：0黑屏，1白屏，2Logo渐变，delay=动画播放的延时时间，time=指定动画的播放时间
        /// <summary>
        /// Counterpart of SetBootAnimation: the int carries the status and the animation settings
        /// come back through the out parameter.
        /// </summary>
        public int GetBootAnimation(out DBootAnimation animationInfo);
        /// <summary>
        /// 创建屏幕显示层，以供外部显示（不创建不会分配内存，尽量不要创建太多）
        /// </summary>
        /// <param name="w">宽度</param>
        /// <param name="h">高度</param>
        /// <param name="drawCanvas">渲染的canvas</param>
        public int CreateDisplay(int w, int h, System.Windows.Controls.Canvas drawCanvas);

        /// <summary>
        /// 释放屏幕显示层
        /// </summary>
        /// <param name="displayId">屏幕id</param>
        public int ReleaseDisplay(int displayId);

        /// <summary>
        /// 获取首页id
        /// </summary>
        /// <returns>首页id</returns>
        public int GetFirstPageId();

        /// <summary>
        /// 获取当前页id
        /// </summary>
        /// <returns>当前页id</returns>
        public int GetCurrPageId();
        #endregion

        #region 页面管理
        /// <summary>
        /// 获取页列表
        /// </summary>
        /// <returns>null 无数据</returns>
        public List<DPageInfo> GetPageList();
        /// <summary>
        /// Each image is described by its own dictionary of string keys and values, collected into
        /// one list.
        /// </summary>
        public List<Dictionary<string, string>> GetAllKeyboardBackgroundImagesWithIds();
        public List<Dictionary<string, string>> GetAllUICBackgroundImagesWithIds();
        /// <summary>
        /// 打开某页
        /// </summary>
        /// <param name="displayId">屏幕id</param>
        /// <param name="pageId">页id</param>
        public int OpenPage(int displayId, int pageId);

        /// <summary>
        /// 关闭某页
        /// </summary>
        /// <param name="displayId">屏幕id</param>
        public int ClosePage(int displayId);

        public bool GetAuto();
        /// <summary>
        /// Unlike most setters here, this one reports its outcome as a bool rather than an int
        /// status.
        /// </summary>
        public bool SetAuto(bool Auto);

        public int GetCommunicationProtocol();
        public bool SetCommunicationProtocol(int CommunicationProtocol);
        #endregion

        #region 页面操作
        public int NewPage(int pageId, string title, string bkGround);

        public int RemovePage(int pageId);

        public int ExportPage(int pageId, string key, string fileName);
        public int ImportPage(int pageId, string title, string key, string fileName);

        /// <summary>
        /// The int return carries the status, while two page ids come back through out parameters.
        /// </summary>
        public int PageMoveForward(int pageId, out int outId1, out int outId2);
        public int PageMoveBackward(int pageId, out int outId1, out int outId2);

        public int SetPageTitle(int pageId, string title);

        public int GetPageBackground(int pageId, out string bkGround);
        public int SetPageBackground(int pageId, string bkGround);

        /// <summary>
        /// 保存当前页的临时数据
        /// </summary>
        public int SaveCurrPage(int displayId);
        /// <summary>
        /// Reads the current page of a display as a string, while SetPageData names the target page
        /// explicitly.
        /// </summary>
        public int GetCurrPageData(int displayId, out string data);
        public int SetPageData(int displayId, int pageId, string data);

        #endregion


        #region 元件操作
        /// <summary>
        /// A point hit-test yields a single node, while GetNodesByRect returns every match inside a
        /// rectangle as a list.
        /// </summary>
        public DCoreWidgetNode GetTopNodeByPos(int displayId, int x, int y);
        public List<DCoreWidgetNode> GetNodesByRect(int displayId, System.Windows.Rect rc);
        public System.Windows.Rect GetCurrPageRect(int displayId);
        /// <summary>
        /// Page parameters are looked up by string name and hold int values, so this pairs with
        /// GetCurrPageParamInt.
        /// </summary>
        public int SetCurrPageParamInt(int displayId, string param, int value);
        /// <summary>
        /// 获取当前display中的param参数
        /// </summary>
        /// <param name="displayId">id</param>
        /// <param name="param">参数名称</param>
        public int GetCurrPageParamInt(int displayId, string param);
        /// <summary>
        /// A WPF Rect carries both location and size, so one call can move and resize a node.
        /// </summary>
        public int SetNodePosition(DCoreWidgetNode node, System.Windows.Rect rect);
        public string GetNodeType(DCoreWidgetNode node);
        public string GetNodeString(DCoreWidgetNode node);
        public string GetNodeExtends(DCoreWidgetNode node);
        public int SetNodeExtends(DCoreWidgetNode node, string extends);
        public int DeleteNode(DCoreWidgetNode node);
        /// <summary>
        /// Builds a node from string data inside the given rectangle, returning the status and the
        /// new node through the out parameter.
        /// </summary>
        public int AddNode(int displayId, string data, System.Windows.Rect rect, out DCoreWidgetNode node);

        /// <summary>
        /// 图层降低
        /// </summary>
        /// <returns>1表示已经在最下层</returns>
        public int LayerDown(DCoreWidgetNode node);
        /// <summary>
        /// 图层升高
        /// </summary>
        /// <returns>1表示已经在最上层</returns>
        public int LayerUp(DCoreWidgetNode node);
        public int LayerBottom(DCoreWidgetNode node);
        public int LayerTop(DCoreWidgetNode node);
        public int LockNode(DCoreWidgetNode node, bool locked);
        /// <summary>
        /// Returns nothing, so callers get no status back for the filter code they set.
        /// </summary>
        public void SetNodeFilterCode(int code);
        public List<DWidgetTextInfo> GetStaticText2TextList();
        public void SetWidgetAddr();
        /// <summary>
        /// The filterForJump flag lets the caller request a narrower list of address entries.
        /// </summary>
        public List<DWidgetAddrInfo> GetWidgetAddrList(bool filterForJump);

        public List<DWidgetFontInfo> GetWidgetFontList();

        public List<DWidgetAddrInfo> GetSystemVariables();
        #endregion

        #region 虚拟键盘操作
        /// <summary>
        /// Keyboards reuse DPageInfo like ordinary pages, and their New, Export and Import calls
        /// take the same id, title, background, key and file name parameters as the page versions.
        /// </summary>
        public List<DPageInfo> GetKeyboardList();
        public int NewKeyboard(int keyboardId, string title, string bkGround);
        public int ExportKeyboard(int keyboardId, string key, string fileName);
        public int ImportKeyboard(int keyboardId, string title, string key, string fileName);

        #endregion

        #region 字模库操作
        /// <summary>
        /// UIC fonts follow the same pattern as keyboards, listed as DPageInfo and created,
        /// exported and imported with page-style parameters.
        /// </summary>
        public List<DPageInfo> GetUICFontList();
        public int NewUICFont(int id, string title, string bkGround);
        public int ExportUICFont(int id, string key, string fileName);
        public int ImportUICFont(int id, string title, string key, string fileName);
        #endregion

        #region 滑动图标操作
        /// <summary>
        /// Slide-icon pages are also listed as DPageInfo, but only listing and creation are
        /// declared for them.
        /// </summary>
        public List<DPageInfo> GetSlideIconPageList();
        public int NewSlideIconPage(int id, string title, string bkGround);
        #endregion

    }
}

/*
 * Acts as the editor's core service. Project, page, keyboard and UIC-font calls are forwarded to
 * one DCoreProject, while page display and widget editing go through DCoreDisplay objects kept in
 * a list and looked up by Id. Successful edits on nodes or pages set a PageChanged flag. OpenPage
 * and ClosePage (in Normal page-switch mode), CompileProject and a 10-second DispatcherTimer write
 * pending edits back to the current page's file through SaveCurrPage, which clears the flag.
 * Initial must run first because it creates Project and the timer, and most methods return
 * DCoreError codes cast to int.
 */
using GalroBex;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using GalroBex.Widgets;
using System.Text.Json;
using GalroBex.Attribute;

namespace DGUSCore.Core
{
    public class DCoreService : ICoreService
    {
        /// <summary>
        /// Every access locks on this list itself, because displays are added, removed and looked
        /// up from many entry points.
        /// </summary>
        private readonly List<DCoreDisplay> _displays = [];
        /// <summary>
        /// Counts Initial calls. Only the first call builds Project and the timer, and Cleanup just
        /// decrements the count, never letting it go below zero.
        /// </summary>
        private int _initCount;
        /// <summary>
        /// Created in Initial but only started by the first successful OpenPage in Normal
        /// page-switch mode.
        /// </summary>
        private DispatcherTimer timer;

        public DCoreProject Project { get; private set; }
        /// <summary>
        /// Dirty flag. Any successful edit sets it; SaveCurrPage, SetPageData and a successful
        /// OpenPage clear it.
        /// </summary>
        private bool PageChanged { get; set; }
        public int NodeFilterCode { get; private set; }

        /// <summary>
        /// A repeated call only raises the count and returns, so the existing Project, flag and
        /// timer are kept.
        /// </summary>
        public virtual void Initial(string projectDir)
        {
            if (_initCount > 0)
            {
                _initCount++;
                return;
            }

            NodeFilterCode = 3;
            Project = new DCoreProject();
            PageChanged = false;

            // 每10秒自动保存当前页面
            timer = new DispatcherTimer();
            // At 10000 ms, unsaved edits are written about ten seconds after they are made, while
            // the timer runs.
            timer.Interval = TimeSpan.FromMilliseconds(10000); // 设置时间间隔
            timer.Tick += TimerTick; // 添加事件处理函数

            _initCount++;
        }

        /// <summary>
        /// Only lowers the Initial count. A count already at or below zero is reset to zero, and
        /// nothing else happens.
        /// </summary>
        public virtual void Cleanup()
        {
            if (_initCount <= 0)
            {
                _initCount = 0;
                return;
            }

            _initCount--;
        }

        /// <summary>
        /// 定时保存当前页面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerTick(object sender, EventArgs e)
        {
            // Saves through the first display in the list. With no display, GetCurrDisplayId
            // yields -1, and SaveCurrPage returns E_CORE_ERROR_PNF without clearing the flag.
            if (PageChanged)
            {
                SaveCurrPage(GetCurrDisplayId());
            }
        }

        /// <summary>
        /// Treats the first display in the list as the current one and returns -1 when the list is
        /// empty.
        /// </summary>
        private int GetCurrDisplayId()
        {
            int displayId = -1;
            lock (_displays)
            {
                if (_displays.Count > 0)
                {
                    displayId = _displays[0].Id;
                }
            }

            return displayId;
        }

        /// <summary>
        /// 获取所有键盘背景图片的完整路径和ID
        /// </summary>
        /// <returns>包含键盘背景图片的路径和ID的列表</returns>
        public List<Dictionary<string, string>> GetAllKeyboardBackgroundImagesWithIds()
        {
            return Project.GetAllKeyboardBackgroundImagesWithIds();
        }

        /// <summary>
        /// 获取可定制页面字库的背景图片
        /// </summary>
        /// <returns>包含可定制页面的背景图片的路径和ID的列表</returns>
        public List<Dictionary<string, string>> GetAllUICBackgroundImagesWithIds()
        {
            return Project.GetAllUICBackgroundImagesWithIds();
        }

        public virtual int SetCustomAddressUpdateFlag(bool flag)
        {
            return Project.SetCustomAddressUpdateFlag(flag);
        }

        #region 工程管理

        public virtual int OpenProject(string projectPath)
        {
            return Project.OpenProject(projectPath);
        }

        public virtual int NewProject(int width, int height, string projectDir)
        {
            return Project.NewProject(width, height, projectDir);
        }

        public virtual int CloseProject()
        {
            // Each display's page is closed and the list emptied before the project closes.
            // Display Ids handed out earlier then no longer resolve, so later calls with them
            // return E_CORE_ERROR_PNF, null or zero.
            lock (_displays)
            {
                foreach (var display in _displays)
                {
                    display.ClosePage();
                }

                _displays.Clear();
            }

            return Project.CloseProject();
        }

        public virtual bool IsProjectOpened()
        {
            return Project.Opened;
        }

        public virtual int SaveProject()
        {
            return Project.SaveProject();
        }

        public virtual int SaveAsProject(string tarPath, bool openNew)
        {
            return Project.SaveAsProject(tarPath, openNew);
        }

        public virtual string ProjectPath()
        {
            return Project.ProjectFile;
        }

        public virtual int ScreenWidth()
        {
            return Project.ScreenWidth;
        }

        public virtual int ScreenHeight()
        {
            return Project.ScreenHeight;
        }

        public virtual int CompileProject()
        {
            // Pending edits are written first so the compile works from the saved page files.
            if (PageChanged)
            {
                SaveCurrPage(GetCurrDisplayId());
            }

            return Project.CompileProject();
        }

        public virtual int ModifyProjectResolution(int width, int height)
        {
            return Project.ModifyProjectResolution(width, height);
        }

        public virtual int ModifyPageResolution(DPageInfo pageInfo, int oldWidth, int oldHeight, int width, int height)
        {
            return Project.ModifyPageResolution(pageInfo, oldWidth, oldHeight, width, height);
        }

        public virtual int GetMinPageid()
        {
            return Project.GetMinPageid();
        }

        public virtual int SetBootAnimation(DBootAnimation animationInfo)
        {
            return Project.SetBootAnimation(animationInfo);
        }

        public virtual int GetBootAnimation(out DBootAnimation animationInfo)
        {
            animationInfo = null;
            return Project.GetBootAnimation(out animationInfo);
        }

        /// <summary>
        /// The display is initialized outside the lock and added only afterwards, so lookups never
        /// see a half-built display. Its Id is the handle for every display-based call.
        /// </summary>
        public virtual int CreateDisplay(int w, int h, Canvas drawCanvas)
        {
            DCoreDisplay display = new DCoreDisplay(this);
            display.Initial(w, h, drawCanvas);
            lock (_displays)
            {
                _displays.Add(display);
            }

            return display.Id;
        }

        public virtual int ReleaseDisplay(int displayId)
        {
            lock (_displays)
            {
                // The break is needed: removing from the list inside foreach would make the next
                // iteration throw InvalidOperationException. The method returns 0 whether or not a
                // display matched.
                foreach (var display in _displays)
                {
                    if (display.Id == displayId)
                    {
                        _displays.Remove(display);
                        break;
                    }
                }
            }

            return 0;
        }

        #endregion

        #region 页面管理

        public virtual int GetFirstPageId()
        {
            return Project.GetFirstPageId();
        }

        public virtual int GetCurrPageId()
        {
            return Project.CurrPageId;
        }

        public virtual List<DPageInfo> GetPageList()
        {
            return Project.GetPageList();
        }

        /// <summary>
        /// Linear search under the lock. Returns null when no display has the Id, and callers turn
        /// that into E_CORE_ERROR_PNF, null or zero results.
        /// </summary>
        private DCoreDisplay GetDisplay(int displayId)
        {
            lock (_displays)
            {
                foreach (var display in _displays)
                {
                    if (display.Id == displayId)
                    {
                        return display;
                    }
                }
            }

            return null;
        }

        public DeviceAddressController GetDeviceAddressController(int displayId)
        {
            // displayId must name a live display. An unknown Id makes GetDisplay return null, and
            // the property access then throws NullReferenceException.
            return GetDisplay(displayId).AddressController;
        }

        public virtual int OpenPage(int displayId, int pageId)
        {
            DCoreDisplay display = GetDisplay(displayId);
            if (display == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            // Must be computed before anything below changes CurrPageId. It is true only while no
            // page is current (CurrPageId ≤ 0) and the requested page has the smallest Id; for
            // example, CurrPageId -1 after ClosePage, minimum Id 0 and pageId 0.
            var isFirstPage = Project.CurrPageId <= 0 && GetMinPageid() == pageId;

            // Pending edits belong to the page being left, so they are saved while CurrPageId,
            // from which SaveCurrPage resolves its file, still names that page. The save is
            // skipped in other page-switch modes.
            if (PageChanged && GlobalParameters.GetIntParam(GlobalParamType.DPageSwitch, (int)DPageSwitch.Normal) == (int)DPageSwitch.Normal)
            {
                SaveCurrPage(displayId);
            }

            // Existence is checked only after saving, so an unknown pageId still flushes the old
            // page's edits before E_CORE_ERROR_PNF is returned.
            if (!Project.PageExistsEx(pageId))
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            string url = Project.GetPageUrlById(pageId);
            if (string.IsNullOrEmpty(url))
            {
                // An existing page without a file URL fails with -1.
                return -1;
            }

            var result = display.OpenPageByUrl(pageId, url);

            // 加载启动动画
            if (isFirstPage && GlobalParameters.GetIntParam(GlobalParamType.DPageSwitch, (int)DPageSwitch.Normal) == (int)DPageSwitch.WithSplashScreen)
            {
                // Started whatever OpenPageByUrl returned. PlayBootAnimation is async void and is
                // not awaited, so this method returns while frames are still playing.
                PlayBootAnimation(display);
            }

            if (result == (int)DCoreError.E_CORE_SUCCESSD)
            {
                // Only a successful open moves CurrPageId and the global CurrentPageId, clears the
                // dirty flag and starts the autosave timer. A failed open leaves CurrPageId on the
                // previous page.
                Project.CurrPageId = pageId;
                GlobalParameters.SetIntParam(GlobalParamType.CurrentPageId, pageId);
                PageChanged = false;
                // 启动定时器
                if (!timer.IsEnabled && GlobalParameters.GetIntParam(GlobalParamType.DPageSwitch, (int)DPageSwitch.Normal) == (int)DPageSwitch.Normal)
                {
                    timer.Start();
                }
            }

            return result;
        }

        /// <summary>
        /// Shows each frame of the zipped animation full-size at the canvas origin, one after
        /// another, then removes it. Each frame stays DisplayTime × 10 ms; for example, DisplayTime
        /// 50 gives 500 ms. Frames that fail to load are skipped without a delay, and missing
        /// animation data returns silently. Being async void, exceptions raised after an await
        /// cannot be caught by OpenPage.
        /// </summary>
        private async void PlayBootAnimation(DCoreDisplay display)
        {
            if (Project.GetBootAnimation(out var animInfo) != 0 || animInfo == null || string.IsNullOrEmpty(animInfo.Animation))
            {
                return;
            }

            var paths = IconLibrary.GetZipIconPaths(animInfo.Animation);
            if (paths == null || !paths.Any())
            {
                return;
            }

            GetMinPageid();
            foreach (var path in paths)
            {
                var imageBitmap = IconLibrary.GetZipIcon(animInfo.Animation, path);
                if (imageBitmap != null)
                {
                    var frameElement = new ImageFrame(imageBitmap);
                    Canvas.SetLeft(frameElement, 0);
                    Canvas.SetTop(frameElement, 0);
                    // int.MaxValue keeps the frame above every page widget on the same canvas.
                    Panel.SetZIndex(frameElement, int.MaxValue);

                    display.Canvas.Children.Add(frameElement);

                    await Task.Delay(animInfo.DisplayTime * 10);

                    // Removing the frame before the next one is added keeps a single frame on the
                    // canvas at a time.
                    display.Canvas.Children.Remove(frameElement);

                    frameElement = null;
                }
            }
        }

        /// <summary>
        /// Like OpenPage, saves pending edits first in Normal mode. On success CurrPageId becomes
        /// -1, which lets the next OpenPage of the lowest page Id count as the first page.
        /// </summary>
        public virtual int ClosePage(int displayId)
        {
            DCoreDisplay display = GetDisplay(displayId);
            if (display == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            if (PageChanged && GlobalParameters.GetIntParam(GlobalParamType.DPageSwitch, (int)DPageSwitch.Normal) == (int)DPageSwitch.Normal)
            {
                SaveCurrPage(displayId);
            }

            int errorCode = display.ClosePage();
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                Project.CurrPageId = -1;
            }

            return errorCode;
        }

        public virtual bool GetAuto()
        {
            return Project.GetAuto();
        }

        public virtual bool SetAuto(bool Auto)
        {
            return Project.SetAuto(Auto);
        }

        public int GetCommunicationProtocol()
        {
            return Project.GetCommunicationProtocol();
        }

        public bool SetCommunicationProtocol(int CommunicationProtocol)
        {
            return Project.SetCommunicationProtocol(CommunicationProtocol);
        }

        public virtual int NewPage(int pageId, string title, string bkGround)
        {
            return Project.NewPage(pageId, title, bkGround);
        }

        public virtual int RemovePage(int pageId)
        {
            return Project.RemovePage(pageId);
        }

        public virtual int ExportPage(int pageId, string key, string fileName)
        {
            return Project.ExportPage(pageId, key, fileName);
        }

        public virtual int ImportPage(int pageId, string title, string key, string fileName)
        {
            return Project.ImportPage(pageId, title, key, fileName);
        }

        public virtual int PageMoveForward(int pageId, out int outId1, out int outId2)
        {
            // After the project reorders pages, the current page is followed to its new Id. If it
            // was the moved page it becomes outId1, and if it was outId1 it becomes outId2; for
            // example, current 5, pageId 5 and outId1 4 make the current page 4. Every display
            // then receives the three Ids through OnPageIdChanged.
            int errorCode = Project.PageMoveForward(pageId, out outId1, out outId2);
            if (errorCode != (int)DCoreError.E_CORE_SUCCESSD)
            {
                return errorCode;
            }

            if (Project.CurrPageId == pageId)
            {
                Project.CurrPageId = outId1;
            }
            else if (Project.CurrPageId == outId1)
            {
                Project.CurrPageId = outId2;
            }

            lock (_displays)
            {
                foreach (DCoreDisplay display in _displays)
                {
                    display.OnPageIdChanged(pageId, outId1, outId2);
                }
            }

            return errorCode;
        }

        public virtual int PageMoveBackward(int pageId, out int outId1, out int outId2)
        {
            // Same remapping and display notification as PageMoveForward, for the opposite
            // direction.
            int errorCode = Project.PageMoveBackward(pageId, out outId1, out outId2);
            if (errorCode != (int)DCoreError.E_CORE_SUCCESSD)
            {
                return errorCode;
            }

            if (Project.CurrPageId == pageId)
            {
                Project.CurrPageId = outId1;
            }
            else if (Project.CurrPageId == outId1)
            {
                Project.CurrPageId = outId2;
            }

            lock (_displays)
            {
                foreach (DCoreDisplay display in _displays)
                {
                    display.OnPageIdChanged(pageId, outId1, outId2);
                }
            }

            return errorCode;
        }

        public virtual int SetPageTitle(int pageId, string title)
        {
            return Project.SetPageTitle(pageId, title);
        }

        public virtual int GetPageBackground(int pageId, out string bkGround)
        {
            bkGround = null;
            return Project.GetPageBackground(pageId, out bkGround);
        }

        public virtual int SetPageBackground(int pageId, string bkGround)
        {
            return Project.SetPageBackground(pageId, bkGround);
        }

        public virtual int SaveCurrPage(int displayId)
        {
            DCoreDisplay display = GetDisplay(displayId);

            if (display == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            // The file is resolved from Project.CurrPageId, not from the page the display shows,
            // so the two must agree. PageChanged is cleared before the save runs, whatever the
            // save returns.
            int pageId = Project.CurrPageId;
            string url = Project.GetPageUrlById(pageId);

            PageChanged = false;
            return display.SaveCurrPage(url);
        }

        public virtual int GetCurrPageData(int displayId, out string data)
        {
            DCoreDisplay display = GetDisplay(displayId);

            if (display == null)
            {
                data = null;
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            return display.GetCurrPageData(out data);
        }

        public virtual int SetPageData(int displayId, int pageId, string data)
        {
            // Writes the page file directly. If that page is current, PageChanged is cleared first
            // so OpenPage does not save the old in-memory page over the new data, and the page is
            // then reloaded from the file. Exceptions from WriteAllText propagate; otherwise
            // success is returned even if the reload fails.
            var url = Project.GetPageUrlById(pageId);
            File.WriteAllText(url, data);

            if (GetCurrPageId() == pageId)
            {
                PageChanged = false;
                OpenPage(displayId, pageId);
            }

            return (int)DCoreError.E_CORE_SUCCESSD;
        }

        #endregion

        #region 组件操作

        /// <summary>
        /// For an unknown displayId, display-based queries return null, an empty Rect or 0 instead
        /// of an error code.
        /// </summary>
        public virtual DCoreWidgetNode GetTopNodeByPos(int displayId, int x, int y)
        {
            DCoreDisplay display = GetDisplay(displayId);
            if (display == null)
            {
                return null;
            }

            return display.GetTopNodeByPos(x, y);
        }

        public virtual List<DCoreWidgetNode> GetNodesByRect(int displayId, Rect rc)
        {
            DCoreDisplay display = GetDisplay(displayId);
            if (display == null)
            {
                return null;
            }

            return display.GetNodesByRect(rc);
        }

        public virtual Rect GetCurrPageRect(int displayId)
        {
            DCoreDisplay display = GetDisplay(displayId);
            if (display == null)
            {
                return new Rect(0, 0, 0, 0);
            }

            return display.GetCurrPageRect();
        }

        /// <summary>
        /// Only a successful change marks the page dirty.
        /// </summary>
        public virtual int SetCurrPageParamInt(int displayId, string param, int value)
        {
            DCoreDisplay display = GetDisplay(displayId);
            if (display == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = display.SetCurrPageParamInt(param, value);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        /// <summary>
        /// 0 is also what an unknown display returns, so callers cannot tell the two cases apart.
        /// </summary>
        public virtual int GetCurrPageParamInt(int displayId, string param)
        {
            DCoreDisplay display = GetDisplay(displayId);
            if (display == null)
            {
                return 0;
            }

            return display.GetCurrPageParamInt(param);
        }

        /// <summary>
        /// Node-based edits go through the node's own page rather than a display. A node whose Page
        /// is null gives E_CORE_ERROR_PNF, and node itself must not be null. Success marks the page
        /// dirty for the next save.
        /// </summary>
        public virtual int SetNodePosition(DCoreWidgetNode node, Rect rect)
        {
            if (node.Page == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = node.Page.SetNodePosition(node, rect);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        /// <summary>
        /// Node reads return null for a node without a page and leave PageChanged untouched.
        /// </summary>
        public virtual string GetNodeType(DCoreWidgetNode node)
        {
            if (node.Page == null)
            {
                return null;
            }

            return node.Page.GetNodeType(node);
        }

        public virtual string GetNodeString(DCoreWidgetNode node)
        {
            if (node.Page == null)
            {
                return null;
            }

            return node.Page.GetNodeString(node);
        }

        public virtual string GetNodeExtends(DCoreWidgetNode node)
        {
            if (node.Page == null)
            {
                return null;
            }

            return node.Page.GetNodeExtends(node);
        }

        public virtual int SetNodeExtends(DCoreWidgetNode node, string extends)
        {
            if (node.Page == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = node.Page.SetNodeExtends(node, extends);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        public virtual int DeleteNode(DCoreWidgetNode node)
        {
            if (node.Page == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = node.Page.DeleteNode(node);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        /// <summary>
        /// Adds through the display's current page. node is set to null when the display is
        /// unknown.
        /// </summary>
        public virtual int AddNode(int displayId, string data, Rect rect, out DCoreWidgetNode node)
        {
            DCoreDisplay display = GetDisplay(displayId);
            if (display == null)
            {
                node = null;
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = display.AddNode(data, rect, out node);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        /// <summary>
        /// The four layer moves and LockNode below follow the same pattern. Each forwards to
        /// node.Page and sets PageChanged on success, so stacking order and lock state are saved
        /// like any other edit.
        /// </summary>
        public virtual int LayerDown(DCoreWidgetNode node)
        {
            if (node.Page == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = node.Page.LayerDown(node);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        public virtual int LayerUp(DCoreWidgetNode node)
        {
            if (node.Page == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = node.Page.LayerUp(node);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        public virtual int LayerTop(DCoreWidgetNode node)
        {
            if (node.Page == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = node.Page.LayerTop(node);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        public virtual int LayerBottom(DCoreWidgetNode node)
        {
            if (node.Page == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = node.Page.LayerBottom(node);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        public virtual int LockNode(DCoreWidgetNode node, bool locked)
        {
            if (node.Page == null)
            {
                return (int)DCoreError.E_CORE_ERROR_PNF;
            }

            int errorCode = node.Page.LockNode(node, locked);
            if (errorCode == (int)DCoreError.E_CORE_SUCCESSD)
            {
                PageChanged = true;
            }

            return errorCode;
        }

        public virtual void SetNodeFilterCode(int code)
        {
            // The code is stored first, then passed to the current page of every display under the
            // list lock.
            this.NodeFilterCode = code;

            lock(_displays)
            {
                foreach (DCoreDisplay display in _displays)
                {
                    display.CurPage.OnFilterCodeChanged(code);
                }
            }
        }

        public virtual ushort? FindTargetVPInProject(long targetID)
        {
            return Project.FindTargetVPInProject(targetID);
        }

        public virtual string FindTargetDescriptorInProject(long targetID)
        {
            return Project.FindTargetDescriptorInProject(targetID);
        }

        public virtual List<DWidgetTextInfo> GetStaticText2TextList()
        {
            return Project.GetStaticText2TextList();
        }

        public virtual void SetWidgetAddr()
        {
            Project.SetWidgetAddr();
        }

        public virtual List<DWidgetAddrInfo> GetWidgetAddrList(bool filterForJump)
        {
            return Project.GetWidgetAddrList(filterForJump);
        }

        public virtual List<DWidgetFontInfo> GetWidgetFontList()
        {
            return Project.GetWidgetFontList();
        }

        public virtual List<DWidgetAddrInfo> GetSystemVariables()
        {
            // Called as a static member of DCoreProject, so it does not use the Project instance.
            return DCoreProject.GetSystemVariables();
        }

        #endregion

        #region Keyboard 页

        /// <summary>
        /// 获取键盘页列表
        /// </summary>
        /// <returns></returns>
        public virtual List<DPageInfo> GetKeyboardList()
        {
            // Keyboard, UIC-font and slide-icon calls are plain forwards to Project. They neither
            // touch displays nor mark pages dirty.
            return Project.GetKeyboardList();
        }


        /// <summary>
        /// 新建键盘
        /// </summary>
        /// <param name="keyboardId"></param>
        /// <param name="title"></param>
        /// <param name="bkGround"></param>
        /// <returns></returns>
        public virtual int NewKeyboard(int keyboardId, string title, string bkGround)
        {
            return Project.NewKeyboard(keyboardId, title, bkGround);
        }


        /// <summary>
        /// 导出键盘
        /// </summary>
        /// <param name="keyboardId"></param>
        /// <param name="key"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public virtual int ExportKeyboard(int keyboardId, string key, string fileName)
        {
            return Project.ExportKeyboard(keyboardId, key, fileName);
        }


        /// <summary>
        /// 导入键盘
        /// </summary>
        /// <param name="keyboardId"></param>
        /// <param name="title"></param>
        /// <param name="key"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public virtual int ImportKeyboard(int keyboardId, string title, string key, string fileName)
        {
            return Project.ImportKeyboard(keyboardId, title, key, fileName);
        }

        #endregion Keyboard 页

        #region UIC 页

        /// <summary>
        /// 获取可定制字库预览页列表
        /// </summary>
        /// <returns></returns>
        public virtual List<DPageInfo> GetUICFontList()
        {
            return Project.GetUICFontList();
        }


        /// <summary>
        /// 新建一页可定制字库预览
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="bkGround"></param>
        /// <returns></returns>
        public virtual int NewUICFont(int id, string title, string bkGround)
        {
            return Project.NewUICFont(id, title, bkGround);
        }


        /// <summary>
        /// 导出一页可定制字库预览为配置文件
        /// </summary>
        /// <param name="id"></param>
        /// <param name="key"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public virtual int ExportUICFont(int id, string key, string fileName)
        {
            return Project.ExportUICFont(id, key, fileName);
        }


        /// <summary>
        /// 导入可定制页面字库预览
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="key"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public virtual int ImportUICFont(int id, string title, string key, string fileName)
        {
            return Project.ImportUICFont(id, title, key, fileName);
        }

        #endregion UIC 页

        #region SlideIcon 页

        /// <summary>
        /// 获取 GIF图标库 下的背景页面列表
        /// </summary>
        public virtual List<DPageInfo> GetSlideIconPageList()
        {
            return Project.GetSlideIconPageList();
        }

        /// <summary>
        /// 创建一个新的 GIF图标库 背景
        /// </summary>
        public virtual int NewSlideIconPage(int id, string title, string bkGround)
        {
            return Project.NewSlideIconPage(id, title, bkGround);
        }

        #endregion SlideIcon 页
    }
}

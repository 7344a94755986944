/*
 * Holds one display's canvas, its current page and at most one popup dialog, and routes requests
 * to them. Opening a page first closes any dialog, drops the old page and clears the canvas. It
 * then picks the page class from the page id and the address-preview setting. Widget events carry
 * a numeric command and a colon-separated parameter that drive navigation and the opening and
 * closing of keyboard and dialog popups. Initial must run first because it assigns the canvas.
 * Most page queries return -1, 0 or null while no page is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VeldeZa.Tools;
using DGUSUtility.Common;
using GalroBex.Widgets;

namespace DGUSCore.Core
{
    public class DCoreDisplay
    {
        /// <summary>
        /// The counter is shared by all displays. Each Initial call, including a repeat call on the
        /// same instance, takes the next id, starting at 1.
        /// </summary>
        private static int _sId;
        public readonly DCoreService _coreService;
        public int Id;
        private int _width;
        private int _height;
        private DCorePage _curPage;
        private DCoreDialog _curDialog;

        public DCoreDisplay(DCoreService coreService)
        {
            _coreService = coreService;
        }

        public Canvas Canvas { get; private set; }

        public DCoreService CoreService => _coreService;

        public DCorePage CurPage => _curPage;

        public DeviceAddressController AddressController { get; set; }

        public void Initial(int w, int h, Canvas canvas)
        {
            Id = ++_sId;
            _width = w;
            _height = h;
            Canvas = canvas;
            if (GlobalParameters.GetIntParam(GlobalParamType.IS_ADDRESS_VALUE_PREVIEW) == 1)
            {
                AddressController = new DeviceAddressController();
                SystemFileIdsConfig systemFileIdsConfig = CoreService.Project.LoadSystemConfig();
                // The path is WORK_DIR/FENTAVIO_SET/ followed by the configured bin id and the
                // VARIABLE_INIT_BIN suffix. For example, id 22 gives "22" plus that suffix.
                string contentPath = Path.Combine(GlobalParameters.GetParam(GlobalParamType.WORK_DIR), "FENTAVIO_SET", systemFileIdsConfig.VariableInitBinId.ToString() + DCoreProject.VARIABLE_INIT_BIN);
                AddressController.Initial(contentPath);
                // Value changes reach only the page that is current when the event fires. With no
                // page open they are dropped.
                AddressController.Handlers += AddressControllerHandlers;
            }
        }

        private void AddressControllerHandlers(object sender, DeviceAddressEventArgs e)
        {
            if (_curPage != null)
            {
                _curPage.OnAddressValueChanged(e);
            }
        }

        /// <summary>
        /// Command 1 opens page Param by id, and text that is not a number or is negative is
        /// ignored. Command 2 opens the UIC keyboard and 3 closes it. Command 4 opens a dialog and
        /// 5 closes it. Other commands and all return codes are ignored.
        /// </summary>
        public void OnWidgetEvent(object sender, DWidgetEventArgs e)
        {
            if (e.Command == 1)
            {
                if (!int.TryParse(e.Param, out int result))
                {
                    return;
                }
                if (result < 0)
                {
                    return;
                }
                // Passes this display's Id so the service knows which display should switch pages.
                _coreService.OpenPage(Id, result);
            }
            else if (e.Command == 2)
            {
                OpenUICKeyboard(e.Param);
            }
            else if (e.Command == 3)
            {
                CloseUICKeyboard(e.Param);
            }
            else if (e.Command == 4)
            {
                OpenDialog(e.Param);
            }
            else if (e.Command == 5)
            {
                CloseDialog(e.Param);
            }
        }

        public int SaveCurrPage(string url)
        {
            if (_curPage == null)
            {
                return -1;
            }
            return _curPage.SavePage(url);
        }

        public int GetCurrPageData(out string data)
        {
            if (_curPage == null)
            {
                data = null;
                return -1;
            }
            return _curPage.GetPageData(out data);
        }

        /// <summary>
        /// Returns the page's Initial result. On a nonzero result the display is left with no page
        /// and an empty canvas.
        /// </summary>
        public int OpenPageByUrl(int pageId, string url)
        {
            ClosePage();
            if (GlobalParameters.GetIntParam(GlobalParamType.IS_ADDRESS_VALUE_PREVIEW) == 1)
            {
                if (Utility.IsKeyboardPageId(pageId))
                {
                    // Keyboard input state is reset before each new keyboard preview page.
                    KeyboardInputController.GetInstance().Reset();
                    _curPage = new DCoreKeyboardPreview
                    {
                        PageId = pageId
                    };
                }
                else if (Utility.IsUICFontPageId(pageId))
                {
                    _curPage = new DCoreUICFontPreview
                    {
                        PageId = pageId
                    };
                }
                else
                {
                    _curPage = new DCorePageImpl
                    {
                        PageId = pageId
                    };
                }
            }
            else
            {
                _curPage = new DCorePageImpl
                {
                    PageId = pageId
                };
            }
            // A null canvas makes the page draw directly on Display.Canvas.
            int ret = _curPage.Initial(this, url, null);
            if (ret != 0)
            {
                ClosePage();
            }
            return ret;
        }

        /// <summary>
        /// Renames the current page's id in a single step. With (3, 5, 7), page 3 becomes 5, page 5
        /// becomes 7, and any other id is unchanged.
        /// </summary>
        public void OnPageIdChanged(int pageId, int id1, int id2)
        {
            if (_curPage == null)
            {
                return;
            }
            if (_curPage.PageId == pageId)
            {
                _curPage.PageId = id1;
            }
            else if (_curPage.PageId == id1)
            {
                _curPage.PageId = id2;
            }
        }

        /// <summary>
        /// Passing null to CloseDialog closes any dialog whatever its id. Clearing the canvas also
        /// removes everything the page drew.
        /// </summary>
        public int ClosePage()
        {
            CloseDialog(null);
            _curPage = null;
            Canvas.Children.Clear();
            return 0;
        }

        /// <summary>
        /// Expects "id:x:y" and is refused while any dialog is open. For example, "3:120:80" opens
        /// page 1003 at (120,80). The zero crop rect is passed to the keyboard dialog as is.
        /// </summary>
        public int OpenUICKeyboard(string param)
        {
            if (_curDialog != null)
            {
                return -1;
            }
            string[] strSplit = param.Split(':');
            if (strSplit.Length != 3)
            {
                return -1;
            }
            if (!int.TryParse(strSplit[0], out int pageId))
            {
                return -1;
            }
            if (pageId <= 0)
            {
                return -1;
            }
            if (!int.TryParse(strSplit[1], out int x))
            {
                return -1;
            }
            if (!int.TryParse(strSplit[2], out int y))
            {
                return -1;
            }
            pageId += 1000;
            if (!Utility.IsKeyboardPageId(pageId))
            {
                return -1;
            }
            if (!Utility.IsKeyboardPageId(pageId))
            {
                return -1;
            }
            string url = CoreService.Project.GetPageUrlById(pageId);
            DCoreDialog dlg = new DCoreUICKeyboardDialog();
            int ret = dlg.Initial(this, pageId, url, new Point(x, y), new Rect(0, 0, 0, 0));
            if (ret != 0)
            {
                // Destroy removes whatever Initial had already added, such as the mask, before the
                // failure is reported.
                dlg.Destroy();
                dlg = null;
                return -1;
            }
            _curDialog = dlg;
            return 0;
        }

        /// <summary>
        /// A null or empty param closes the current dialog of any kind. A number n closes it only
        /// if its PageId is n+1000, so "3" closes page 1003. Text that is not a number returns -1
        /// and leaves the dialog open.
        /// </summary>
        public int CloseUICKeyboard(string param)
        {
            if (_curDialog == null)
            {
                return 0;
            }
            int pageId = -1;
            if (!string.IsNullOrEmpty(param) && !int.TryParse(param, out pageId))
            {
                return -1;
            }
            if (pageId < 0 || pageId + 1000 == _curDialog.PageId)
            {
                _curDialog.Destroy();
                _curDialog = null;
            }
            return 0;
        }

        /// <summary>
        /// Expects seven fields, "id:x:y:x1:y1:x2:y2". An id of -1 means the current page's id. For
        /// example, "12:40:30:0:0:200:100" shows page 12 cropped to 200 by 100 at (40,30).
        /// </summary>
        public int OpenDialog(string param)
        {
            if (_curDialog != null)
            {
                return -1;
            }
            string[] strSplit = param.Split(':');
            if (strSplit.Length != 7)
            {
                return -1;
            }
            if (!int.TryParse(strSplit[0], out int pageId))
            {
                return -1;
            }
            if (pageId == -1)
            {
                pageId = _curPage.PageId;
            }
            // Any negative id other than -1 is rejected. An id of -1 is allowed only after it has
            // been replaced by the current page's id.
            if (pageId < 0)
            {
                return -1;
            }
            if (!int.TryParse(strSplit[1], out int x))
            {
                return -1;
            }
            if (!int.TryParse(strSplit[2], out int y))
            {
                return -1;
            }
            if (!int.TryParse(strSplit[3], out int x2))
            {
                return -1;
            }
            if (!int.TryParse(strSplit[4], out int y2))
            {
                return -1;
            }
            if (!int.TryParse(strSplit[5], out int x3))
            {
                return -1;
            }
            if (!int.TryParse(strSplit[6], out int y3))
            {
                return -1;
            }
            string url = CoreService.Project.GetPageUrlById(pageId);
            DCorePageDialog dlg = new DCorePageDialog();
            // Rect(Point, Point) normalises the two corners, so they may be given in either order.
            int ret = dlg.Initial(this, pageId, url, new Point(x, y), new Rect(new Point(x2, y2), new Point(x3, y3)));
            if (ret != 0)
            {
                dlg.Destroy();
                dlg = null;
                return -1;
            }
            _curDialog = dlg;
            return 0;
        }

        /// <summary>
        /// Works like CloseUICKeyboard, but compares the number directly with the dialog's PageId,
        /// without the 1000 offset.
        /// </summary>
        public int CloseDialog(string param)
        {
            if (_curDialog == null)
            {
                return 0;
            }
            int pageId = -1;
            if (!string.IsNullOrEmpty(param) && !int.TryParse(param, out pageId))
            {
                return -1;
            }
            if (pageId < 0 || pageId == _curDialog.PageId)
            {
                _curDialog.Destroy();
                _curDialog = null;
            }
            return 0;
        }

        /// <summary>
        /// Falls back to the full screen only when no page is open. Otherwise the page's own rect
        /// is returned, even if it is empty.
        /// </summary>
        public Rect GetCurrPageRect()
        {
            if (_curPage == null)
            {
                return new Rect(0, 0, CoreService.ScreenWidth(), CoreService.ScreenHeight());
            }
            return _curPage.GetPageRect();
        }

        /// <summary>
        /// These forwarders return -1, 0 or null while no page is open. Otherwise they return the
        /// page's own result.
        /// </summary>
        public int SetCurrPageParamInt(string param, int value)
        {
            if (_curPage == null)
            {
                return -1;
            }
            return _curPage.SetCurrPageParamInt(param, value);
        }

        public int GetCurrPageParamInt(string param)
        {
            if (_curPage == null)
            {
                return 0;
            }
            return _curPage.GetCurrPageParamInt(param);
        }

        public DCoreWidgetNode GetTopNodeByPos(int x, int y)
        {
            if (_curPage == null)
            {
                return null;
            }
            return _curPage.GetTopNodeByPos(x, y);
        }

        public List<DCoreWidgetNode> GetNodesByRect(Rect rc)
        {
            if (_curPage == null)
            {
                return null;
            }
            return _curPage.GetNodesByRect(rc);
        }

        public int AddNode(string data, Rect rect, out DCoreWidgetNode node)
        {
            if (_curPage == null)
            {
                node = null;
                return -1;
            }
            return _curPage.AddNode(data, rect, out node);
        }
    }
}

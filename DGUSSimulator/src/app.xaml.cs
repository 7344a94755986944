/*
 * Starts the simulator from command-line arguments: a language name, a Base64-encoded UTF-8
 * project path and an optional screen id. It merges the matching language resource dictionary and
 * opens the project through DCoreService. It then sizes the main window around the project's
 * screen, creates a display bound to the preview canvas and opens the chosen page. The process
 * exits with -1 if the path is missing, the project fails to open or no valid display id comes
 * back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using DGUSCore.Core;
using DGUSUtility.Common;

namespace DGUSSimulator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private readonly MainWindow mainWindow;
        public readonly DCoreService coreService;

        /// <summary>
        /// Static and set from the first argument as given, so any string can end up here.
        /// </summary>
        public static string CurrentLanguage { get; private set; } = "Chinese"; // 默认语言
        public int CurrentDisplayId { get; private set; }

        public App()
        {
            coreService = new DCoreService();
            mainWindow = new MainWindow();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // 检查命令行参数中是否包含语言设置
            if (e.Args.Length > 0)
            {
                // Used verbatim as the resource file name, e.g. "English" loads
                // Languages/English.xaml.
                string languageCode = e.Args[0];
                CurrentLanguage = languageCode;
                SetApplicationLanguage(languageCode);
            }
            else
            {
                // 默认语言设置
                SetApplicationLanguage("Chinese");
            }

            string projectFilePath = null;
            string screenIdString = null;

            if (e.Args.Length > 1)
            {
                projectFilePath = e.Args[1];
            }
            if (e.Args.Length > 2)
            {
                screenIdString = e.Args[2];
            }

            // Reached with fewer than two arguments or an empty second argument.
            if (string.IsNullOrEmpty(projectFilePath))
            {
                Environment.Exit(-1);
            }

            // Convert.FromBase64String throws FormatException on malformed input, and nothing here
            // catches it.
            projectFilePath = Encoding.UTF8.GetString(Convert.FromBase64String(projectFilePath));

            GlobalParameters.SetIntParam(GlobalParamType.ViewMode, 1);

            // Registered before the project is opened, so code-page encodings are available while
            // it loads.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            coreService.Initial("");

            if (coreService.OpenProject(projectFilePath) != 0)
            {
                Environment.Exit(-1);
            }

            // A missing third argument is null, TryParse fails, and the -1 falls through to the
            // first page.
            if (!int.TryParse(screenIdString, out var screenId))
            {
                screenId = -1;
            }

            if (screenId < 0)
            {
                screenId = coreService.GetFirstPageId();
            }

            var width = coreService.ScreenWidth();
            var height = coreService.ScreenHeight();

            // Adds 60 and 84 pixels around the canvas, e.g. an 800x480 screen gives an 860x564
            // window.
            mainWindow.Width = width + 60;
            mainWindow.Height = height + 84;
            mainWindow.PreviewCanvas.Width = width;
            mainWindow.PreviewCanvas.Height = height;
            CurrentDisplayId = coreService.CreateDisplay(width, height, mainWindow.PreviewCanvas);
            // Zero or negative ids are treated as failure.
            if (CurrentDisplayId <= 0)
            {
                Environment.Exit(-1);
            }
            coreService.OpenPage(CurrentDisplayId, screenId);
            mainWindow.Show();
        }

        // 方法：加载和切换语言资源字典
        private void SetApplicationLanguage(string languageCode)
        {
            try
            {
                // 查找并移除现有的语言资源字典
                var existingResourceDictionary = Application.Current.Resources.MergedDictionaries
                    .FirstOrDefault(rd => rd.Source?.OriginalString.Contains("Languages/") == true);

                if (existingResourceDictionary != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(existingResourceDictionary);
                }

                // 动态加载新的语言资源字典
                var dict = new ResourceDictionary
                {
                    Source = new Uri($"pack://application:,,,/DGUSLocalization;component/Languages/{languageCode}.xaml", UriKind.Absolute)
                };

                // 添加到应用的资源中
                Application.Current.Resources.MergedDictionaries.Add(dict);
            }
            catch (Exception ex)
            {
                // If loading fails after the removal, no language dictionary stays merged.
                MessageBox.Show($"Error: {ex.Message}", "Error");
            }
        }
    }
}

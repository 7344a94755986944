using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DGUSCore.Core;

namespace CoreApiExample
{
    /// <summary>
    /// Drives the core service the way the designer does: creates a project with one page, puts a
    /// QR code widget on it, saves the page, compiles the project and prints the compiled files.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// A QR code widget as page files hold it. AddNode replaces its position, size and ID.
        /// </summary>
        private const string QrCodeWidget = @"{
            ""Base"": { ""Type"": ""QrCode"" },
            ""Extends"": { ""ND"": ""QrCode1"", ""VP"": 4096, ""Unit_Pixels"": 4, ""Fix_Mode"": 0, ""SV"": ""DGUS"" }
        }";

        [STAThread]
        public static void Main()
        {
            var app = new Application();
            var canvas = new Canvas { Width = 800, Height = 480 };
            var window = new Window { Title = "Core API example", SizeToContent = SizeToContent.WidthAndHeight, Content = canvas };
            // The API runs once the window is shown, so the display canvas is on screen.
            window.Loaded += (sender, e) => Run(canvas);
            app.Run(window);
        }

        private static void Run(Canvas canvas)
        {
            string projectDir = Directory.CreateTempSubdirectory("CoreApiExample").FullName;
            ICoreService core = new DCoreService();
            core.Initial(projectDir);
            try
            {
                // NewProject copies Fonts\0_FENTAVIO_ASC.HZK from beside the executable into the project.
                if (!Ok("NewProject", core.NewProject(800, 480, projectDir)))
                {
                    return;
                }

                // NewPage returns the new page id, or -1; "#FFFFFF" is a background colour, not an image.
                int pageId = core.NewPage(-1, "Main", "#FFFFFF");
                int displayId = core.CreateDisplay(800, 480, canvas);
                if (pageId < 0 || !Ok("OpenPage", core.OpenPage(displayId, pageId))
                    || !Ok("AddNode", core.AddNode(displayId, QrCodeWidget, new Rect(20, 20, 180, 180), out DCoreWidgetNode node)))
                {
                    return;
                }

                Console.WriteLine($"Page {pageId}: added {core.GetNodeType(node)}");
                if (!Ok("SaveCurrPage", core.SaveCurrPage(displayId)) || !Ok("CompileProject", core.CompileProject()))
                {
                    return;
                }

                // The compile writes the device files to FENTAVIO_SET and the page images to Out.
                foreach (string folder in new[] { "FENTAVIO_SET", "Out" })
                {
                    string dir = Path.Combine(projectDir, folder);
                    foreach (string file in Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : Array.Empty<string>())
                    {
                        Console.WriteLine($"{Path.GetRelativePath(projectDir, file)}  {new FileInfo(file).Length} bytes");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            finally
            {
                core.CloseProject();
                core.Cleanup();
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Prints the result of one call; 0 is success, as for every ICoreService status.
        /// </summary>
        private static bool Ok(string call, int result)
        {
            Console.WriteLine($"{call}: {result}");
            return result == (int)DCoreError.E_CORE_SUCCESSD;
        }
    }
}

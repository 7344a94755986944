using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TalreNia.Controls;

namespace ControlsExample
{
    /// <summary>
    /// Hosts the TalreNia controls the way the designer does: the download, debug and config file
    /// tools on tabs of one window, and the network device settings in a window of their own.
    /// Arguments: [project folder] [Chinese|English].
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Both settings are read by the controls, so they are set before any control exists.
            // NetCommDevice saves Configs\ConfigFile.bin under ProjectDir.
            TalreNia.App.ProjectDir = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.GetCurrentDirectory();
            // DataTableControl loads its Chinese table for "Chinese" and the English one otherwise.
            TalreNia.App.CurrentLanguage = args.Length > 1 && args[1] == "Chinese" ? "Chinese" : "English";

            var app = new Application();
            // The controls look up their texts (L_Error, L_TouchScreenMode0, ...) in the
            // application's resources.
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/DGUSLocalization;component/Languages/{TalreNia.App.CurrentLanguage}.xaml", UriKind.Absolute)
            });

            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "T5L download", Content = new T5lDown() });
            tabs.Items.Add(new TabItem { Header = "ED4 download", Content = new ED4Downloader() });
            tabs.Items.Add(new TabItem { Header = "Config file", Content = new ConfigFileGenerator() });
            tabs.Items.Add(new TabItem { Header = "Debug table", Content = new DataTableControl() });
            tabs.Items.Add(new TabItem { Header = "Instructions", Content = new DataTableControl2() });

            var status = new TextBlock { Margin = new Thickness(4), Text = "Project folder: " + TalreNia.App.ProjectDir };
            var networkButton = new Button { Content = "Network device...", Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            var bottom = new DockPanel();
            DockPanel.SetDock(networkButton, Dock.Right);
            bottom.Children.Add(networkButton);
            bottom.Children.Add(status);

            var root = new DockPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(tabs);

            var window = new Window { Title = "TalreNia controls example", Width = 1100, Height = 760, Content = root };

            // A debug table row's Send button bubbles up here; the designer sends the row to the
            // device, this example only shows it.
            window.AddHandler(DataRow1.SendDataEvent, new RoutedEventHandler((sender, e) =>
            {
                if (e is SendDataEventArgs send)
                {
                    status.Text = $"Send row {send.Index}: {send.Data}" + (send.IsReadOnlyMode ? " (read)" : "");
                }
            }));

            networkButton.Click += (sender, e) => ShowNetworkDevice(window);
            app.Run(window);
        }

        /// <summary>
        /// NetCommDevice is a UserControl: its OK button saves the register image to
        /// ProjectDir\Configs\ConfigFile.bin and closes the window that holds it.
        /// </summary>
        private static void ShowNetworkDevice(Window owner)
        {
            var device = new NetCommDevice();
            // The form starts empty; the defaults give every field a value that Save can parse.
            device.ResetToDefaults();
            var window = new Window
            {
                Title = "Network device",
                Owner = owner,
                Width = 520,
                Height = 720,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = device
            };
            window.ShowDialog();
        }
    }
}

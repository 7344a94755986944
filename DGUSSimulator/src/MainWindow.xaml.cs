using System.Windows;

namespace DGUSSimulator
{
    /// <summary>
    /// The simulator's window: App sizes it and hands its PreviewCanvas to the display.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}

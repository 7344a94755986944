using System.Windows;
using System.Windows.Controls;

namespace TalreNia.Controls
{
    /// <summary>
    /// One row of DataTableControl. Its DataContext is a DataRowModel, and its Send button raises
    /// SendDataEvent with the row's data.
    /// </summary>
    public partial class DataRow1 : UserControl
    {
        /// <summary>
        /// Bubbles a SendDataEventArgs up to DataTableControl, which stops it and raises a copy
        /// from itself.
        /// </summary>
        public static readonly RoutedEvent SendDataEvent =
            EventManager.RegisterRoutedEvent("SendData", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DataRow1));

        public DataRow1()
        {
            InitializeComponent();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is DataRowModel row)
            {
                // InputParam is the file's fixed text, or what the user typed when the file left
                // it blank.
                RaiseEvent(new SendDataEventArgs(SendDataEvent, row.Index, row.InputParam, row.IsReadOnly));
            }
        }
    }
}

/*
 * Builds this table's rows from an INI file embedded in the assembly, picking the Chinese or the
 * English file by the current language, and passes row send events on as events of the table
 * itself. The constructor first creates the visual tree, then fills Rows, then listens on
 * ItemsContainer for send events that bubble up from the rows. Each such event is marked handled
 * and raised again from this control with the same index, data and read-only flag.
 * SendDataEventArgs is the payload type that both the rows and this control use for these events.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace TalreNia.Controls
{
    /// <summary>
    /// Routed event payload that carries the row's index text, its data string and whether the row
    /// was in read-only mode; OnChildSendData copies all three into the event it raises again.
    /// </summary>
    public class SendDataEventArgs : RoutedEventArgs
    {
        public string Index { get; }
        public string Data { get; }
        public bool IsReadOnlyMode { get; }

        public SendDataEventArgs(RoutedEvent routedEvent, string index, string data, bool isReadOnly)
            : base(routedEvent)
        {
            Index = index;
            Data = data;
            IsReadOnlyMode = isReadOnly;
        }
    }

    public partial class DataTableControl : UserControl
    {
        /// <summary>
        /// Registered without metadata, so Rows stays null until LoadDataFromIni assigns a new
        /// collection in the constructor.
        /// </summary>
        public static readonly DependencyProperty RowsProperty =
            DependencyProperty.Register("Rows", typeof(ObservableCollection<DataRowModel>), typeof(DataTableControl));

        public ObservableCollection<DataRowModel> Rows
        {
            get => (ObservableCollection<DataRowModel>)GetValue(RowsProperty);
            set => SetValue(RowsProperty, value);
        }

        /// <summary>
        /// InitializeComponent must run first because it creates ItemsContainer, which AddHandler
        /// needs.
        /// </summary>
        public DataTableControl()
        {
            InitializeComponent();
            LoadDataFromIni();

            // 订阅子控件的事件并转发
            ItemsContainer.AddHandler(DataRow1.SendDataEvent, new RoutedEventHandler(OnChildSendData));
        }

        /// <summary>
        /// Receives send events from any element under ItemsContainer; args of any other type are
        /// left unhandled and keep bubbling. Listeners outside the control then see this control as
        /// the source instead of the inner row.
        /// </summary>
        private void OnChildSendData(object sender, RoutedEventArgs e)
        {
            if (e is SendDataEventArgs args)
            {
                e.Handled = true; // 阻止继续冒泡
                this.RaiseEvent(new SendDataEventArgs(
                    DataRow1.SendDataEvent,
                    args.Index,
                    args.Data,
                    args.IsReadOnlyMode));
            }
        }

        /// <summary>
        /// Each line starting with "[Item" opens a new row, and key=value lines before the first
        /// such line are ignored. A row is added to Rows when the next section starts, or after the
        /// last line.
        /// </summary>
        private void LoadDataFromIni()
        {
            Rows = new ObservableCollection<DataRowModel>();

            // Any language value other than "Chinese" falls back to the English file.
            string iniFile = App.CurrentLanguage == "Chinese" ? "Debug.ini" : "Debug_EN.ini";

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Manifest resource names join the default namespace and the folder path with
                // dots.
                var resourceName = $"TalreNia.Resources.Ini.{iniFile}";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                using (var reader = new StreamReader(stream!, System.Text.Encoding.UTF8))
                {
                    string? line;
                    DataRowModel? currentRow = null;
                    int itemCounter = 1; // 从1开始计数

                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();

                        if (line.StartsWith("[Item"))
                        {
                            if (currentRow != null)
                            {
                                Rows.Add(currentRow);
                            }
                            // The index comes from the order of sections, not from the section's
                            // own number: "[Item7]" read as the third section gets "03". D2 pads
                            // to two digits, so row 100 becomes "100".
                            currentRow = new DataRowModel { Index = (itemCounter++).ToString("D2") }; // 格式化序号
                        }
                        else if (currentRow != null && line.Contains("="))
                        {
                            // The split limit of 2 keeps any later '=' in the value:
                            // "InputParam=a=b" gives "a=b".
                            var parts = line.Split(new[] { '=' }, 2);
                            var key = parts[0].Trim();
                            // Text after the first ';' is dropped as an inline comment:
                            // "Function=Read ; note" gives "Read".
                            var value = parts[1].Split(';')[0].Trim();

                            switch (key)
                            {
                                case "Function":
                                    currentRow.Function = value;
                                    break;
                                case "InputParam":
                                    currentRow.InputParam = value;
                                    // A row is read-only exactly when it has a non-blank
                                    // InputParam.
                                    currentRow.IsReadOnly = !string.IsNullOrWhiteSpace(value);
                                    break;
                                case "FormatDescription":
                                    currentRow.FormatDescription = value;
                                    break;
                            }
                        }
                    }

                    // The last section has no following header to close it, so its row is added
                    // here.
                    if (currentRow != null)
                    {
                        Rows.Add(currentRow);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown instead of thrown, so the constructor still completes, and
                // any rows already added stay in Rows.
                MessageBoxWidget.Show(
                    Application.Current.MainWindow,
                    "配置加载失败：" + ex.Message,
                    "Message",
                    MessageBoxButton.OK
                );
            }
        }

    }
}

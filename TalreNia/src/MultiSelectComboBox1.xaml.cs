using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalreNia.Controls
{
    /// <summary>
    /// A drop-down list of check boxes. Items holds the options, SelectedItems the Value of each
    /// ticked option in list order, and the closed box shows SelectedItemsString. The selection
    /// also reads and writes as a bit mask: bit i stands for Items[i].
    /// </summary>
    public partial class MultiSelectComboBox1 : UserControl, INotifyPropertyChanged
    {
        private ObservableCollection<SelectableItem> _items = new ObservableCollection<SelectableItem>();
        private ObservableCollection<object> _selectedItems = new ObservableCollection<object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public MultiSelectComboBox1()
        {
            // A collection assigned later is not subscribed by the setter: whoever replaces it
            // moves the OnSelectedItemsChanged handler, as ConfigFileGenerator does.
            _selectedItems.CollectionChanged += OnSelectedItemsChanged;
            InitializeComponent();
        }

        public ObservableCollection<SelectableItem> Items
        {
            get { return _items; }
            set
            {
                _items = value;
                OnPropertyChanged(nameof(Items));
            }
        }

        public ObservableCollection<object> SelectedItems
        {
            get { return _selectedItems; }
            set
            {
                _selectedItems = value;
                OnPropertyChanged(nameof(SelectedItems));
                OnPropertyChanged(nameof(SelectedItemsString));
            }
        }

        /// <summary>
        /// The selected values joined with ", "; empty when nothing is selected.
        /// </summary>
        public string SelectedItemsString
        {
            get { return SelectedItems == null ? string.Empty : string.Join(", ", SelectedItems); }
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Handler for SelectedItems.CollectionChanged: refreshes the displayed text.
        /// </summary>
        public void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SelectedItemsString));
        }

        /// <summary>
        /// Returns the selection as a bit mask: bit i is set when Items[i] is ticked.
        /// </summary>
        public int GetDisplayModeFromSelectedItems()
        {
            int displayMode = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].IsSelected)
                {
                    displayMode |= 1 << i;
                }
            }
            return displayMode;
        }

        /// <summary>
        /// Ticks Items[i] exactly when bit i of displayMode is set and rebuilds SelectedItems to
        /// match. Bits beyond the last item are ignored.
        /// </summary>
        public void SetSelectedItemsBasedOnDisplayMode(int displayMode)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                Items[i].IsSelected = (displayMode & (1 << i)) != 0;
            }
            UpdateSelectedItems();
        }

        /// <summary>
        /// Refills SelectedItems with the values of the ticked items, in list order.
        /// </summary>
        private void UpdateSelectedItems()
        {
            SelectedItems.Clear();
            foreach (var item in Items.Where(item => item.IsSelected))
            {
                SelectedItems.Add(item.Value);
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The two-way binding has already stored the new IsChecked in the item.
            UpdateSelectedItems();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The closed box shows SelectedItemsString, not a selected row, so a row selected by
            // the keyboard or a click beside the check box is dropped again.
            if (comboBox.SelectedIndex != -1)
            {
                comboBox.SelectedIndex = -1;
            }
        }
    }
}

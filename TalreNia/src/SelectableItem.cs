using System.ComponentModel;

namespace TalreNia.Controls
{
    /// <summary>
    /// One option of a MultiSelectComboBox1: its text and whether it is ticked. Changes are
    /// notified so the check boxes follow selections made in code.
    /// </summary>
    public class SelectableItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _value;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public string Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

using System.ComponentModel;

namespace TalreNia.Controls
{
    /// <summary>
    /// One entry of the instruction list, read from an [ItemN] section of Instruction.ini. The
    /// table edits Function, InputParam and IsChecked through two-way bindings.
    /// </summary>
    public class DataRowModel2 : INotifyPropertyChanged
    {
        private string _index;
        private string _function;
        private string _inputParam;
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Two-digit row number by position, e.g. "03".
        /// </summary>
        public string Index
        {
            get => _index;
            set
            {
                _index = value;
                OnPropertyChanged(nameof(Index));
            }
        }

        public string Function
        {
            get => _function;
            set
            {
                _function = value;
                OnPropertyChanged(nameof(Function));
            }
        }

        /// <summary>
        /// The command text GetSelectedCommands returns for a checked row.
        /// </summary>
        public string InputParam
        {
            get => _inputParam;
            set
            {
                _inputParam = value;
                OnPropertyChanged(nameof(InputParam));
            }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

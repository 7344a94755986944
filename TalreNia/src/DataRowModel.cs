using System.ComponentModel;

namespace TalreNia.Controls
{
    /// <summary>
    /// One command of the debug table, read from an [ItemN] section of Debug.ini. DataRow1 shows
    /// it and edits InputParam through a two-way binding.
    /// </summary>
    public class DataRowModel : INotifyPropertyChanged
    {
        private string _index;
        private string _function;
        private string _inputParam;
        private string _formatDescription;
        private bool _isReadOnly;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Two-digit row number by section order, e.g. "03".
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
        /// The data the row sends: fixed by the file, or typed by the user when the file leaves it
        /// blank.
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

        /// <summary>
        /// Tells the user what to type when InputParam is editable.
        /// </summary>
        public string FormatDescription
        {
            get => _formatDescription;
            set
            {
                _formatDescription = value;
                OnPropertyChanged(nameof(FormatDescription));
            }
        }

        /// <summary>
        /// True when the file gives InputParam, which then cannot be edited.
        /// </summary>
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                _isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

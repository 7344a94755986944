/*
 * Shows a modal message dialog with a title, a message, an optional error cause appended below it,
 * and an OK button, plus a Cancel button only for OKCancel. Show sets the owner, runs ShowDialog
 * and maps the dialog result to OK or Cancel.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TalreNia.Controls
{
    /// <summary>
    /// MessageBoxWidget.xaml 的交互逻辑
    /// </summary>
    public partial class MessageBoxWidget : Window
    {
        private MessageBoxButton _button;

        public MessageBoxWidget(string message, string title = "Message", MessageBoxButton button = MessageBoxButton.OK, string systemError = null)
        {
            InitializeComponent();

            TitleText = title;
            SetButtons(button);
            SetMessage(message, systemError);
        }

        public string TitleText
        {
            get { return Title.Text; }
            set { Title.Text = value; }
        }

        private void SetButtons(MessageBoxButton button)
        {
            _button = button;

            if (_button == MessageBoxButton.OKCancel)
                btnCancel.Visibility = Visibility.Visible;
            else
                btnCancel.Visibility = Visibility.Collapsed;
        }

        private void SetMessage(string message, string systemError = null)
        {
            if (systemError != null)
            {
                // The error cause follows a blank line and a localized label looked up by resource
                // key; if the key is not found, TryFindResource returns null and the label is left
                // out.
                txtMessage.Text = $"{message}{Environment.NewLine}{Environment.NewLine}{TryFindResource("L_CauseOfError:")}{systemError}";
            }
            else
            {
                txtMessage.Text = message;
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is valid only while the left button is held, hence the check; the window
            // then follows the mouse.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        public static MessageBoxResult Show(Window owner, string message, string title = "Message", MessageBoxButton button = MessageBoxButton.OK, string systemError = null)
        {
            var messageBox = new MessageBoxWidget(message, title, button, systemError)
            {
                Owner = owner
            };

            // DialogResult is true when BtnOK_Click closed the window. Cancel, or closing the
            // window any other way, gives false or null, which maps to Cancel.
            return messageBox.ShowDialog() == true ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

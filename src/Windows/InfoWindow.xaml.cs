/*
 * Dialog that shows text supplied through SetInfo, selects all of it on load for quick copying,
 * and offers a button that copies it to the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using FenbeLio.Internals;

namespace FenbeLio.Windows
{
    public sealed partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();

            Loaded += InfoWindow_Loaded;
        }

        private void InfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The text box takes focus before SelectAll so that the selection is shown as active.
            InfoTextBox.Focus();
            InfoTextBox.SelectAll();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window; this works only when the window was shown
            // with ShowDialog.
            DialogResult = true;
        }

        /// <summary>
        /// Скопировать текст информации в буфер обмена
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            Stuff.ClipboardSetText(InfoTextBox.Text);
        }

        /// <summary>
        /// Установить текст информации для вывода
        /// </summary>
        /// <param name="info"></param>
        public void SetInfo(string info)
        {
            // Can be called before or after the window is shown; Loaded selects whatever text is
            // present at that moment.
            InfoTextBox.Text = info;
        }
    }
}

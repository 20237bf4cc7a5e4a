/*
 * Shows modal message boxes with one OK button and Russian captions for error, information and
 * warning text; each call blocks until the user closes the box.
 */
using System.Windows;

namespace FenbeLio.Tools
{
    internal static class MessageDialogs
    {
        internal static void Error(string text)
        {
            MessageBox.Show(text, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        internal static void Information(string text)
        {
            MessageBox.Show(text, "Информация", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        internal static void Warning(string text)
        {
            MessageBox.Show(text, "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

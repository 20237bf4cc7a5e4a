/*
 * Shows the call log in a data grid with readable labels for call type and result, colours each
 * row by its result, and opens a call's audio recording on double-click. Window placement, sort
 * state, column order and column widths live in a CallDbWindowSettings object in application
 * settings. SaveSettings writes that object when the window closes, and LoadSettings, run from the
 * constructor after the grid is filled, restores it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using FenbeLio.Model.CallDb;
using FenbeLio.Tools;
using FenbeLio.Internals;

namespace FenbeLio.Windows
{
    // Конвертер типа вызова
    internal sealed class CallTypeConverter : IValueConverter
    {
        /// <summary>
        /// Maps a CallType to its display label; any value other than Incoming or Outgoing yields
        /// an empty string. The cast throws if value is not a CallType.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string retval = string.Empty;
            CallType t = (CallType)value;
            switch (t)
            {
                case CallType.Incoming:
                    retval = "Входящий";
                    break;
                case CallType.Outgoing:
                    retval = "Исходящий";
                    break;
            }
            return retval;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: a binding using this converter must not push values back to the
            // source.
            throw new NotImplementedException();
        }
    }

    // Конвертер статуса вызова
    internal sealed class CallResultConverter : IValueConverter
    {
        /// <summary>
        /// Maps a CallResult to its label; any value other than the three listed yields an empty
        /// string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string retval = string.Empty;
            CallResult t = (CallResult)value;
            switch (t)
            {
                case CallResult.Accepted:
                    retval = "Принят";
                    break;
                case CallResult.Missed:
                    retval = "Пропущен";
                    break;
                case CallResult.Rejected:
                    retval = "Отклонен";
                    break;
            }
            return retval;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Snapshot of window and grid layout. The array entries are indexed by column position in
    /// CallsDataGrid.Columns, not by display order.
    /// </summary>
    public sealed class CallDbWindowSettings
    {
        public bool IsMaximized { get; set; }
        public Rect Bounds { get; set; }
        public SortDescription SortDescription { get; set; }
        /// <summary>
        /// Identifies the column whose header arrow is restored; the SortDescription alone sorts
        /// the view but does not set a column's SortDirection.
        /// </summary>
        public int SortColIndex { get; set; }
        public ListSortDirection ListSortDirection { get; set; }
        public int[] DisplayIndexes { get; set; }
        public int[] DisplayWidth { get; set; }
    }

    public sealed partial class CallDbWindow : Window
    {
        public CallDbWindow()
        {
            InitializeComponent();

            // ItemsSource is set before LoadSettings because restoring the sort adds to the view
            // over these items.
            CallsDataGrid.ItemsSource = CallDbManager.SelectAllCalls();

            LoadSettings();

            Closing += CallDbWindow_Closing;
        }

        private void CallDbWindow_Closing(object sender, CancelEventArgs e)
        {
            SaveSettings();
        }

        private void LoadSettings()
        {
            CallDbWindowSettings settings = Properties.Settings.Default.CallDbWindowSettings;
            if (settings != null)
            {
                // Manual placement lets the restored Left and Top take effect instead of the
                // startup location.
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual; // Устанавливаем ручной расчет координат окна перед изменением настроек
                double leftoffset = settings.Bounds.Left;
                double topoffset = settings.Bounds.Top;
                // The saved position is applied only if Stuff.CheckWindowPosition accepts it;
                // otherwise it is logged and the default position stays. Size is restored in both
                // cases.
                if (Stuff.CheckWindowPosition(leftoffset, topoffset))
                {
                    Left = leftoffset;
                    Top = topoffset;
                }
                else
                {
                    Log.Warn("Incorrect CallDbWindow Pos: " + leftoffset + " : " + topoffset);
                }
                Width = settings.Bounds.Width;
                Height = settings.Bounds.Height;
                if (settings.IsMaximized)
                {
                    WindowState = WindowState.Maximized;
                }
                //---------------------------
                if (settings.SortDescription.PropertyName != null)
                {
                    // Sorts the view and marks the saved column's header with the saved direction;
                    // Refresh reapplies the view.
                    CallsDataGrid.Items.SortDescriptions.Add(settings.SortDescription);
                    CallsDataGrid.Columns[settings.SortColIndex].SortDirection = settings.ListSortDirection;
                    CallsDataGrid.Items.Refresh();
                }
                // Восстанавливаем индексы
                if (settings.DisplayIndexes != null)
                {
                    // Restored only when the column count matches, so a grid with a different set
                    // of columns keeps the layout it was created with.
                    if (settings.DisplayIndexes.Length == CallsDataGrid.Columns.Count)
                    {
                        for (int i = 0; i < settings.DisplayIndexes.Length; i++)
                        {
                            CallsDataGrid.Columns[i].DisplayIndex = settings.DisplayIndexes[i];
                        }
                    }
                }
                // Восстанавленм ширину колонок
                if (settings.DisplayWidth != null)
                {
                    if (settings.DisplayWidth.Length == CallsDataGrid.Columns.Count)
                    {
                        for (int i = 0; i < settings.DisplayIndexes.Length; i++)
                        {
                            CallsDataGrid.Columns[i].Width = settings.DisplayWidth[i];
                        }
                    }
                }
                //---------------------------
            }
        }

        /// <summary>
        /// Runs from Closing, so it captures the layout as the user left it. Bounds come from Left,
        /// Top, Width and Height even when the window is maximized.
        /// </summary>
        private void SaveSettings()
        {
            CallDbWindowSettings callDbWindowSettings = new CallDbWindowSettings();
            callDbWindowSettings.IsMaximized = (WindowState == WindowState.Maximized);
            callDbWindowSettings.Bounds = new Rect(Left, Top, Width, Height);
            //---------------------------
            if (CallsDataGrid.Items.SortDescriptions.Count == 1)
            {
                callDbWindowSettings.SortDescription = CallsDataGrid.Items.SortDescriptions[0];
                for (int i = 0; i < CallsDataGrid.Columns.Count; i++)
                {
                    if (CallsDataGrid.Columns[i].SortDirection.HasValue)
                    {
                        callDbWindowSettings.SortColIndex = i;
                        callDbWindowSettings.ListSortDirection = CallsDataGrid.Columns[i].SortDirection.Value;
                        break;
                    }
                }
            }
            // Сохраняем индексы колонок
            int[] indexes = new int[CallsDataGrid.Columns.Count];
            int[] widths = new int[CallsDataGrid.Columns.Count];
            for (int i = 0; i < CallsDataGrid.Columns.Count; i++)
            {
                indexes[i] = CallsDataGrid.Columns[i].DisplayIndex;
                // ActualWidth is truncated to whole pixels, so 120.7 is stored as 120.
                widths[i] = (int)CallsDataGrid.Columns[i].ActualWidth;
            }
            callDbWindowSettings.DisplayIndexes = indexes;
            callDbWindowSettings.DisplayWidth = widths;
            //---------------------------
            Properties.Settings.Default.CallDbWindowSettings = callDbWindowSettings;
            // Save persists the settings so the next window, even in a later run, restores them.
            Properties.Settings.Default.Save();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The row's data context is a CallInfo. An empty RecordFilePath shows a warning; otherwise
        /// the path is opened with its associated program. Any exception, such as a missing file or
        /// a null cast result, is swallowed.
        /// </summary>
        private void CallsDataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            string filepath = null;
            try
            {
                filepath = ((sender as DataGridRow).DataContext as CallInfo).RecordFilePath;
                if (filepath == "")
                {
                    MessageDialogs.Warning("Выбранный вызов не содержит аудиозаписи");
                }
                else
                {
                    Process.Start(filepath); // Открываем файл с аудиозаписью
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs as each row is loaded; a result outside the three listed gets no background set
        /// here.
        /// </summary>
        private void CallsDataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            CallInfo ci = (CallInfo)e.Row.DataContext;
            switch (ci.CallResult)
            {
                case CallResult.Accepted:
                    e.Row.Background = Brushes.LightGreen;
                    break;
                case CallResult.Missed:
                    e.Row.Background = Brushes.Yellow;
                    break;
                case CallResult.Rejected:
                    e.Row.Background = Brushes.OrangeRed;
                    break;
            }
        }
    }
}

/*
 * Holds one ModemControl per saved modem in a single Grid and keeps the grid children in the same
 * order as SettingsManager's modem list. Adding or deleting a modem changes both lists and then
 * recomputes the rows and columns. After a deletion every control is renumbered. Close, settings,
 * activation, start and stop are passed on to every child. The last remaining modem cannot be
 * closed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenbeLio.Model.Settings;
using FenbeLio.Tools;
using System;

namespace FenbeLio.View
{
	/// <summary>
	/// Interaction logic for ModemsLayout.xaml
	/// </summary>
	public partial class ModemsLayout : UserControl
	{
		#region Ctors

		public ModemsLayout()
		{
			InitializeComponent();
		}

		#endregion


		#region Public

		public void Close()
		{
			foreach (var mc in ContainerGrid.Children)
			{
				(mc as ModemControl).Close();
			}
		}

		public void UpdateModemsSettings()
		{
			foreach (var mc in ContainerGrid.Children)
			{
				(mc as ModemControl).UpdateModemSettings();
			}
		}

		public void UpdateModemsCommonSettings()
		{
			foreach (var mc in ContainerGrid.Children)
			{
				(mc as ModemControl).UpdateModemCommonSettings();
			}
		}

		public void UpdateActivation()
		{
			foreach (var mc in ContainerGrid.Children)
			{
				(mc as ModemControl).UpdateActivation();
			}
		}

		public void LoadModemControls()
		{
			int modemsCount = SettingsManager.GetModemsCount();

			for (int i = 0; i < modemsCount; i++)
			{
				var modem = SettingsManager.GetModem(i);
				AddModem(modem, i);
			}
		}

		public void AddNewModem()
		{
			// The new index is the count before adding, so with two modems the new one gets index
			// 2 and the number 3 in its name.
			int newIndex = SettingsManager.GetModemsCount();
			var newModem = new ModemSettings
			{
				Name = "Модем " + (newIndex + 1)
			};

			SettingsManager.AddModem(newModem);
			AddModem(newModem, newIndex);
		}

		public void DeleteModem(ModemControl mc)
		{
			// The manager is closed before the control and its settings are removed. Renumbering
			// afterwards gives each control its new grid position as its index.
			mc.Close();
			ContainerGrid.Children.Remove(mc);
			SettingsManager.DeleteModem(mc.Modem);
			UpdateModemsLayout();
			UpdateModemsIndexes();
		}

		void UpdateModemsIndexes()
		{
			int count = ContainerGrid.Children.Count;

			for (int i = 0; i < count; i++)
			{
				(ContainerGrid.Children[i] as ModemControl).SetIndex(i);
			}
		}

		public void StartAll()
		{
			foreach (var mc in ContainerGrid.Children)
			{
				(mc as ModemControl).RequestRecord();
			}
		}

		public void StopAll()
		{
			foreach (var mc in ContainerGrid.Children)
			{
				(mc as ModemControl).RequestStop();
			}
		}

		#endregion


		#region Private

		private void AddModem(ModemSettings modem, int index)
		{
			var mc = new ModemControl(this, modem, index);
			ContainerGrid.Children.Add(mc);
			UpdateModemsLayout();
		}

		void UpdateModemsLayout()
		{
			int modemsCount = ContainerGrid.Children.Count;
			int rowsCount, colsCount;
			CountToRowsCols(modemsCount, out rowsCount, out colsCount);

			// Row and column definitions are added or removed one at a time until they match the
			// computed size.
			while (rowsCount != ContainerGrid.RowDefinitions.Count)
			{
				if (rowsCount > ContainerGrid.RowDefinitions.Count)
				{
					ContainerGrid.RowDefinitions.Add(new RowDefinition());
				}
				else
				{
					ContainerGrid.RowDefinitions.RemoveAt(rowsCount - 1);
				}
			}

			while (colsCount != ContainerGrid.ColumnDefinitions.Count)
			{
				if (colsCount > ContainerGrid.ColumnDefinitions.Count)
				{
					ContainerGrid.ColumnDefinitions.Add(new ColumnDefinition());
				}
				else
				{
					ContainerGrid.ColumnDefinitions.RemoveAt(colsCount - 1);
				}
			}

			for (int i = 0; i < modemsCount; i++)
			{
				// Children fill the grid row by row. With 5 modems in 3 columns, child 4 goes to
				// row 1, column 1.
				Grid.SetRow(ContainerGrid.Children[i], i / colsCount);
				Grid.SetColumn(ContainerGrid.Children[i], i % colsCount);
			}

			// A lone modem cannot be closed. When a second one arrives, the first is made closable
			// again.
			if (modemsCount == 1)
			{
				(ContainerGrid.Children[0] as ModemControl).SetCanClose(false);
			}
			else if (modemsCount == 2)
			{
				(ContainerGrid.Children[0] as ModemControl).SetCanClose(true);
			}
		}

		#endregion


		#region Methods

		public bool CanDelete(ModemControl modem)
		{
			bool result = true;

			// False only when this control is the grid's single child.
			if (ContainerGrid.Children.Count == 1 && ContainerGrid.Children[0] == modem)
			{
				result = false;
			}

			return result;
		}

		private static void CountToRowsCols(int count, out int rows, out int cols)
		{
			int expRows = 1, expCols = 1;

			// Columns grow first, keeping columns equal to rows or one more. Count 3 gives 1x2
			// then 2x2. Count 5 gives 2x3. Count 7 adds a row to reach 3x3. Count 0 or 1 stays
			// 1x1.
			for (int i = 0; i < count; i++)
			{
				if (count > expRows * expCols)
				{
					if (expCols + 1 - expRows <= 1)
					{
						expCols++;
					}
					else
					{
						expRows++;

						if (expRows * (expCols - 1) >= count)
							expCols--;
					}
				}
			}

			rows = expRows;
			cols = expCols;
		}

		#endregion
	}
}

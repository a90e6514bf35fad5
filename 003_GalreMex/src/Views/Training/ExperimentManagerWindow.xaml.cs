/*
 * Hosts the experiment manager with a required TrainingTabViewModel as DataContext, throwing
 * ArgumentNullException for null. When the run history grid loads, it gets a newest-first
 * CreatedAt sort unless it already has one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using GalreMex.ViewModels.Training;

namespace GalreMex.Views.Training
{
    /// <summary>
    /// ExperimentManagerWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ExperimentManagerWindow : Wpf.Ui.Controls.FluentWindow
    {
        public ExperimentManagerWindow(TrainingTabViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }

        private void OnRunHistoryDataGridLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DataGrid dataGrid)
            {
                return;
            }

            ApplyDefaultSort(dataGrid, "CreatedAt", ListSortDirection.Descending);
        }

        private static void ApplyDefaultSort(DataGrid dataGrid, string propertyName, ListSortDirection direction)
        {
            // Only an empty sort list gets the default, so a sort chosen by the user survives the
            // grid loading again.
            if (dataGrid.Items.SortDescriptions.Count == 0)
            {
                dataGrid.Items.SortDescriptions.Add(new SortDescription(propertyName, direction));
            }

            // Index 0 always exists here; whichever sort is first, default or existing, is
            // mirrored onto the first column with the same SortMemberPath so its header shows the
            // arrow.
            var sortDescription = dataGrid.Items.SortDescriptions[0];
            foreach (var column in dataGrid.Columns)
            {
                if (column.SortMemberPath == sortDescription.PropertyName)
                {
                    column.SortDirection = sortDescription.Direction;
                    break;
                }
            }
        }
    }
}

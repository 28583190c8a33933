using System;
using System.Windows.Controls;
using Peldenor.Core.Views.Wpf;
using Peldenor.Core.ViewModels.Wpf.Input;

namespace CTE.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml, the admin window.
    /// </summary>
    public partial class MainWindow : WindowBase
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Commits the focused control's value and the rows still being edited in the grids;
        /// false when a grid edit can't be committed.
        /// </summary>
        public bool CommitEdit()
        {
            BindingServices.PushCurrentControlValuesToSource();

            return UsersGrid.CommitEdit(DataGridEditingUnit.Row, true)
                && TimeWindowsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }
}

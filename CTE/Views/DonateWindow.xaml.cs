using System;
using Peldenor.Core.Views.Wpf;

namespace CTE.Views
{
    /// <summary>
    /// Interaction logic for DonateWindow.xaml.
    /// </summary>
    public partial class DonateWindow : WindowBase
    {
        public DonateWindow()
        {
            InitializeComponent();
        }
    }
}

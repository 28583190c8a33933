using System;
using System.Windows;
using System.Windows.Media;
using Peldenor.Core.Views.Wpf;
using CTE.ViewModels;

namespace CTE.Views
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml.
    /// </summary>
    public partial class MessageWindow : WindowBase
    {
        public MessageWindow(MessageViewModel viewModel, Window owner)
        {
            InitializeComponent();

            // The image is looked up by its key in the application resources.
            if (!string.IsNullOrEmpty(viewModel.ImageResourceKey))
            {
                Image.Source = (ImageSource)FindResource(viewModel.ImageResourceKey);
            }
            else
            {
                Image.Visibility = Visibility.Collapsed;
            }

            Owner = owner;
            DataContext = viewModel;
        }
    }
}

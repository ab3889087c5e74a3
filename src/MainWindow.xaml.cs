/*
 * Makes the main view model the window's data context and disposes it when the window closes.
 */
using System.Windows;
using YouTubeDownloader.ViewModels;

namespace YouTubeDownloader
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var viewModel = new MainViewModel();
            DataContext = viewModel;
            Closed += (s, e) => viewModel.Dispose();
        }
    }
}

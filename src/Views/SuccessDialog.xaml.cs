/*
 * Code-behind that only loads the dialog's XAML content.
 */
using System.Windows.Controls;

namespace YouTubeDownloader.Views
{
    public partial class SuccessDialog : UserControl
    {
        public SuccessDialog()
        {
            InitializeComponent();
        }
    }
}

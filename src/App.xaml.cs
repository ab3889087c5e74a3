using System.Windows;

namespace YouTubeDownloader
{
    public partial class App : Application
    {
    }
}

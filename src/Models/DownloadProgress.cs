/*
 * A progress snapshot; DownloadService sends only 0 and 100 percent.
 */
namespace YouTubeDownloader.Models
{
    public class DownloadProgress
    {
        public double Percentage { get; set; }
        public string Status { get; set; }
        public string ETA { get; set; }
    }
}

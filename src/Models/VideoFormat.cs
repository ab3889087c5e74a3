/*
 * One offered download format. DownloadService passes FormatId to YtDlpService and parses Quality,
 * such as "720", for the unlicensed limit.
 */
namespace YouTubeDownloader.Models
{
    public class VideoFormat
    {
        public string FormatId { get; set; }
        public string DisplayName { get; set; }
        public string Extension { get; set; }
        public string Quality { get; set; }
        public long FileSize { get; set; }
        public bool IsAudioOnly { get; set; }
        public string FormatString { get; set; }
    }
}

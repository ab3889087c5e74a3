/*
 * One downloaded video as kept in the history file. DownloadHistoryService writes lists of these
 * as JSON, so each property name becomes a JSON key in that file.
 */
using System;

namespace YouTubeDownloader.Models
{
    public class DownloadHistoryItem
    {
        public string VideoTitle { get; set; }
        public string VideoUrl { get; set; }
        public string Channel { get; set; }
        public string ThumbnailUrl { get; set; }
        public string Format { get; set; }
        public DateTime DownloadDate { get; set; }
        public string DownloadPath { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string Platform { get; set; }
    }
}

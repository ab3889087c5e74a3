/*
 * The result of analysing a link: title, channel, duration and the format list, which the tests
 * expect ordered with the highest quality first.
 */
using System.Collections.Generic;

namespace YouTubeDownloader.Models
{
    public class VideoInfo
    {
        public string Title { get; set; }
        public string Channel { get; set; }
        public double Duration { get; set; }
        public string ThumbnailUrl { get; set; }
        public string Description { get; set; }
        public string VideoId { get; set; }
        public List<VideoFormat> AvailableFormats { get; set; }
    }
}

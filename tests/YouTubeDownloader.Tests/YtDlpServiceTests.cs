/*
 * Tests YtDlpService against video descriptions written to a temporary folder named by YTDLP_SITE.
 * WriteVideo stores a video as {id}.json with a fixed title, channel, duration and thumbnail.
 * Format creates one format entry whose url names a local file holding "media of {format id}", so
 * a download's content shows which format was fetched. The tests cover format selection and
 * display names, video ids from four link shapes, a missing video, downloading to a given path,
 * large amounts of warning output and the TikTok format rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using YouTubeDownloader.Services;

// The tests point process-wide environment variables (YTDLP_SITE, XDG_CONFIG_HOME, KEYAUTH_API_URL)
// at their own folders and servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YouTubeDownloader.Tests
{
    public class YtDlpServiceTests
    {
        private readonly string _site = Directory.CreateTempSubdirectory().FullName;
        private readonly YtDlpService _service = new YtDlpService();

        public YtDlpServiceTests()
        {
            Environment.SetEnvironmentVariable("YTDLP_SITE", _site);
        }

        private void WriteVideo(string id, params object[] formats)
        {
            // NullValueHandling.Ignore leaves unset heights and sizes out of the JSON instead of
            // writing them as null.
            var video = new { title = $"Clip {id}", uploader = "Some Channel", duration = 125.0, thumbnail = "https://img.example/t.jpg", formats };
            File.WriteAllText(Path.Combine(_site, $"{id}.json"),
                JsonConvert.SerializeObject(video, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        /// <summary>
        /// The defaults describe a 30 fps avc1 video stream; passing vcodec "none" makes an
        /// audio-only entry.
        /// </summary>
        private object Format(string id, int? height, string vcodec = "avc1", double fps = 30, long? filesize = null, long? filesize_approx = null)
        {
            string media = Path.Combine(_site, $"{id}.media");
            File.WriteAllText(media, $"media of {id}");
            return new { format_id = id, ext = "mp4", height, fps, vcodec, filesize, filesize_approx, url = media };
        }

        [Fact]
        public async Task AnalysingKeepsOneVideoFormatPerQualityHighestFirst()
        {
            // The test expects the following: 140 has no video codec and 160 is 108p, and neither
            // is kept. Of the two 360p entries, 18 with 5242880 bytes is kept over 134 with 1
            // byte. 136 and 299 stay as the 720p and 1080p entries.
            WriteVideo("abc",
                Format("140", null, vcodec: "none"),
                Format("160", 108),
                Format("18", 360, filesize: 5242880),
                Format("134", 360, filesize: 1),
                Format("136", 720, filesize_approx: 10485760),
                Format("299", 1080, fps: 60));

            var info = await _service.GetVideoInfoAsync("https://www.youtube.com/watch?v=abc");

            Assert.Equal("Clip abc", info.Title);
            Assert.Equal("Some Channel", info.Channel);
            Assert.Equal(125.0, info.Duration);
            Assert.Equal(new[] { "299", "136", "18" }, info.AvailableFormats.Select(f => f.FormatId));
            // 5242880 / 1048576 gives 5.00 MB. 10485760 gives 10.00 MB, taken from filesize_approx
            // because filesize is absent. 299 has no size, so it shows N/A, and its 60 fps and
            // 1080 height add "60" and "(HD)".
            Assert.Equal(new[] { "1080p60 (HD) (N/A)", "720p (10.00 MB)", "360p (5.00 MB)" }, info.AvailableFormats.Select(f => f.DisplayName));
            Assert.Equal(new[] { "1080", "720", "360" }, info.AvailableFormats.Select(f => f.Quality));
        }

        [Fact]
        public async Task EachKindOfLinkGivesItsVideoId()
        {
            foreach (var id in new[] { "abc", "7234567890123", "12345678901" })
            {
                WriteVideo(id, Format("18", 360));
            }

            // Extra query parameters after v= must not become part of the id.
            Assert.Equal("abc", (await _service.GetVideoInfoAsync("https://www.youtube.com/watch?v=abc&t=5")).VideoId);
            Assert.Equal("abc", (await _service.GetVideoInfoAsync("https://youtu.be/abc")).VideoId);
            // TikTok and Instagram ids come from the path segment after video/ or reel/; the reel
            // link has a trailing slash.
            Assert.Equal("7234567890123", (await _service.GetVideoInfoAsync("https://www.tiktok.com/@some-user/video/7234567890123")).VideoId);
            Assert.Equal("12345678901", (await _service.GetVideoInfoAsync("https://www.instagram.com/reel/12345678901/")).VideoId);
        }

        [Fact]
        public async Task AVideoTheSiteDoesNotHaveFailsToAnalyse()
        {
            // No description exists for "missing", so analysis fails. The message must carry both
            // the service's prefix and the text "Video unavailable".
            var ex = await Assert.ThrowsAsync<Exception>(() => _service.GetVideoInfoAsync("https://youtu.be/missing"));

            Assert.StartsWith("Failed to get video info:", ex.Message);
            Assert.Contains("Video unavailable", ex.Message);
        }

        [Fact]
        public async Task DownloadWritesTheChosenFormatToTheRequestedPath()
        {
            WriteVideo("abc", Format("18", 360), Format("22", 720));
            string output = Path.Combine(_site, "Clip abc.mp4");

            // Format 18 is asked for while 22 is also offered, so "media of 18" in the file shows
            // that the chosen format was used.
            string path = await _service.DownloadVideoAsync("https://www.youtube.com/watch?v=abc", "18", output);

            Assert.Equal(output, path);
            Assert.Equal("media of 18", File.ReadAllText(path));
        }

        [Fact]
        public async Task DownloadFinishesWhenYtDlpWritesMuchToStderr()
        {
            WriteVideo("abc", Format("18", 360));
            string json = Path.Combine(_site, "abc.json");
            var video = JObject.Parse(File.ReadAllText(json));
            // Adds 2000 warnings of 100 characters each, 200000 characters in all. The download
            // must still finish, and WaitAsync makes a stall fail after 30 seconds instead of
            // hanging the run.
            video["warnings"] = new JArray(Enumerable.Repeat(new string('w', 100), 2000));
            File.WriteAllText(json, video.ToString());

            string path = await _service.DownloadVideoAsync("https://youtu.be/abc", "18", Path.Combine(_site, "Clip abc.mp4"))
                .WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Equal("media of 18", File.ReadAllText(path));
        }

        [Fact]
        public async Task TikTokDownloadTakesTheBestFormatUpTo1080pWhateverIsAsked()
        {
            WriteVideo("7234567890123", Format("low", 360), Format("full", 1080), Format("uhd", 2160));
            string output = Path.Combine(_site, "Clip.mp4");

            // Format "low" is requested, yet the expected content is that of the 1080p entry, not
            // the 360p or 2160p one.
            string path = await _service.DownloadVideoAsync("https://www.tiktok.com/@some-user/video/7234567890123", "low", output);

            Assert.Equal("media of full", File.ReadAllText(path));
        }
    }
}

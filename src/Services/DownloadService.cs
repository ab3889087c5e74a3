/*
 * Downloads a chosen format through YtDlpService into the user's download folder. The folder comes
 * from a one-line text file in application data that the folder picker writes, and falls back to
 * the profile's Downloads folder. Before downloading, unlicensed calls are screened by the URL
 * text and the format quality. The title then becomes the file name, and progress is reported only
 * at the start and the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using YouTubeDownloader.Models;

namespace YouTubeDownloader.Services
{
    public class DownloadService
    {
        private readonly YtDlpService _ytDlpService = new YtDlpService();
        private readonly string _directoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YouTubeDownloader", "download_directory.txt");

        /// <summary>
        /// The saved folder, else the user's Downloads folder.
        /// </summary>
        public string GetCurrentDownloadDirectory()
        {
            if (File.Exists(_directoryPath))
            {
                // Trimmed, so surrounding whitespace or a line break in the file does not become
                // part of the folder path.
                return File.ReadAllText(_directoryPath).Trim();
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        public bool SelectDownloadDirectory()
        {
            var dialog = new OpenFolderDialog { InitialDirectory = GetCurrentDownloadDirectory() };
            // Cancelling leaves the saved folder as it was and returns false.
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_directoryPath));
            File.WriteAllText(_directoryPath, dialog.FolderName);
            return true;
        }

        /// <summary>
        /// Without a license TikTok and X are refused, and YouTube above 360p. The file is named
        /// after the title, without the characters a file name cannot hold.
        /// </summary>
        public async Task<string> DownloadVideoAsync(string url, VideoFormat format, string title, Action<DownloadProgress> progressCallback, bool isLicensed)
        {
            if (!isLicensed)
            {
                if (url.Contains("tiktok.com"))
                {
                    throw new Exception("TikTok downloads require an activated license.");
                }
                if (url.Contains("twitter.com") || url.Contains("x.com"))
                {
                    throw new Exception("X (Twitter) downloads require an activated license.");
                }
                // A quality of "360" or "360p" parses to 360 and passes, while "720p" gives 720
                // and is refused. Text that does not parse, such as "audio", is refused as well.
                if ((url.Contains("youtube.com") || url.Contains("youtu.be")) &&
                    (!int.TryParse(format.Quality.Replace("p", ""), out int quality) || quality > 360))
                {
                    throw new Exception("YouTube: Only 360p or lower is available without a license.");
                }
            }

            string directory = GetCurrentDownloadDirectory();
            // Created here because the saved folder may no longer exist, or Downloads may be
            // missing.
            Directory.CreateDirectory(directory);
            // Drops the characters the platform forbids in file names; on Windows, the title
            // "What? Now" becomes "What Now".
            string fileName = new string(title.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
            // The extension is always .mp4, whatever format.Extension says.
            string outputPath = Path.Combine(directory, fileName + ".mp4");

            progressCallback?.Invoke(new DownloadProgress { Percentage = 0, Status = "Downloading...", ETA = "" });
            // A null path from YtDlpService is turned into an exception, so callers get either a
            // path or a throw.
            string filePath = await _ytDlpService.DownloadVideoAsync(url, format.FormatId, outputPath)
                ?? throw new Exception("The downloaded file was not found.");
            progressCallback?.Invoke(new DownloadProgress { Percentage = 100, Status = "Download complete", ETA = "" });

            return filePath;
        }
    }
}

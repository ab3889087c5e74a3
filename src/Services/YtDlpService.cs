/*
 * Runs the yt-dlp executable that ships beside the application to read video metadata and to
 * download videos, and passes an ffmpeg path to yt-dlp for merging. GetVideoInfoAsync and
 * DownloadVideoAsync each build a command line and run it through RunYtDlpProcessAsync. Metadata
 * comes back as JSON and becomes a VideoInfo holding one format per quality label. A download is
 * found on disk after the process ends. GetAvailableFormatsAsync reuses the metadata path. The
 * constructor fixes both executable paths for every later call, and each public method rethrows
 * failures wrapped in a message that says which step failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using YouTubeDownloader.Models;

namespace YouTubeDownloader.Services
{
    public class YtDlpService
    {
        /// <summary>
        /// Every process this class starts runs this file.
        /// </summary>
        private readonly string _ytDlpPath;
        /// <summary>
        /// Sent to yt-dlp with --ffmpeg-location, so merging and audio re-encoding use this binary.
        /// </summary>
        private readonly string _ffmpegPath;

        /// <summary>
        /// Throws FileNotFoundException when either executable is missing, so an instance exists
        /// only if both files were present when it was built.
        /// </summary>
        public YtDlpService()
        {
            // Get the base directory of the application
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            
            // Set up paths to the executables
            _ytDlpPath = Path.Combine(baseDirectory, "yt-dlp.exe");
            // ffmpeg is looked up in a Scripts subfolder, while yt-dlp sits directly in the base
            // directory.
            _ffmpegPath = Path.Combine(baseDirectory, "Scripts", "ffmpeg.exe");
            
            // Verify executables exist
            if (!File.Exists(_ytDlpPath))
            {
                throw new FileNotFoundException($"yt-dlp.exe not found at {_ytDlpPath}");
            }

            if (!File.Exists(_ffmpegPath))
            {
                throw new FileNotFoundException($"ffmpeg.exe not found at {_ffmpegPath}");
            }
        }

        public async Task<VideoInfo> GetVideoInfoAsync(string url)
        {
            try
            {
                // --dump-json makes yt-dlp print metadata without downloading; the URL is
                // sanitized so it stays inside its quotes.
                string arguments = $"--dump-json --no-warnings \"{SanitizeArgument(url)}\"";
                var (output, error) = await RunYtDlpProcessAsync(arguments);
                
                // Text on stderr is only logged; the call fails only when RunYtDlpProcessAsync
                // sees a nonzero exit code.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    Console.WriteLine($"yt-dlp error: {error}");
                }

                // The exception thrown here is caught below and wrapped like any other failure.
                if (string.IsNullOrWhiteSpace(output))
                {
                    throw new Exception("No output from yt-dlp");
                }

                // Parse the JSON output
                dynamic ytDlpInfo = JsonConvert.DeserializeObject(output);
                
                // Missing JSON fields fall back to placeholders, and Duration becomes 0 when it is
                // absent or not numeric. VideoId is taken from the URL, not from the JSON.
                var videoInfo = new VideoInfo
                {
                    Title = ytDlpInfo.title?.ToString() ?? "Unknown Title",
                    Channel = ytDlpInfo.uploader?.ToString() ?? "Unknown Channel",
                    Duration = SafeConvertToDouble(ytDlpInfo.duration),
                    ThumbnailUrl = ytDlpInfo.thumbnail?.ToString() ?? "",
                    Description = ytDlpInfo.description?.ToString() ?? "",
                    VideoId = ExtractVideoId(url),
                    AvailableFormats = new List<VideoFormat>()
                };

                // Extract available formats
                if (ytDlpInfo.formats != null)
                {
                    // Keyed by quality label. The first format that produces a label wins, and
                    // later formats with the same label are dropped whatever their size or codec,
                    // so the result follows yt-dlp's format order.
                    var uniqueFormats = new Dictionary<string, bool>(); // To avoid duplicates
                    
                    foreach (var format in ytDlpInfo.formats)
                    {
                        // Only include formats with video
                        if (format.url != null && format.vcodec?.ToString() != "none")
                        {
                            // A missing or non-numeric height becomes 0, which lands in the skip
                            // branch below.
                            int height = SafeConvertToInt(format.height);
                            double fps = SafeConvertToDouble(format.fps);
                            // Heights are rounded down to the nearest band. A frame-rate suffix is
                            // added only at 720 and above, and only when fps is at least 50,
                            // truncated to an integer. For example, height 1080 at 59.94 fps gives
                            // "1080p59 (HD)" and at 30 fps gives "1080p (HD)", so both are kept as
                            // separate entries. A height of 1000 becomes "720p", and anything
                            // under 144 is skipped.
                            string qualityLabel = "";
                            
                            // Create descriptive quality label based on resolution
                            if (height >= 2160)
                                qualityLabel = $"2160p{(fps >= 50 ? ((int)fps).ToString() : "")} (4K)";
                            else if (height >= 1440)
                                qualityLabel = $"1440p{(fps >= 50 ? ((int)fps).ToString() : "")} (HD)";
                            else if (height >= 1080)
                                qualityLabel = $"1080p{(fps >= 50 ? ((int)fps).ToString() : "")} (HD)";
                            else if (height >= 720)
                                qualityLabel = $"720p{(fps >= 50 ? ((int)fps).ToString() : "")}";
                            else if (height >= 480)
                                qualityLabel = "480p";
                            else if (height >= 360)
                                qualityLabel = "360p";
                            else if (height >= 144)
                                qualityLabel = "144p";
                            else
                                continue; // Skip very low resolutions
                            
                            // Skip if we already have this resolution
                            if (uniqueFormats.ContainsKey(qualityLabel))
                                continue;
                            
                            // Records the label so later formats of the same quality are skipped.
                            uniqueFormats[qualityLabel] = true;
                            
                            // Calculate file size in MB
                            long fileSize = SafeConvertToLong(format.filesize?.Value ?? format.filesize_approx?.Value);
                            // fileSize comes from filesize or, when that is null, from
                            // filesize_approx; 0 shows as "N/A". For example, 52428800 bytes gives
                            // "50.00 MB".
                            string fileSizeStr = fileSize > 0 ? $"{(double)fileSize / (1024 * 1024):F2} MB" : "N/A";
                            
                            // FormatId and FormatString both hold format_id. Quality stores the
                            // integer height as text, which the sort below parses back.
                            videoInfo.AvailableFormats.Add(new VideoFormat
                            {
                                FormatId = format.format_id?.ToString() ?? "",
                                DisplayName = $"{qualityLabel} ({fileSizeStr})",
                                Extension = format.ext?.ToString() ?? "mp4",
                                Quality = height.ToString(),
                                FileSize = fileSize,
                                IsAudioOnly = false,
                                FormatString = format.format_id?.ToString() ?? ""
                            });
                        }
                    }

                    // Sort formats by quality (descending)
                    videoInfo.AvailableFormats.Sort((x, y) => 
                        -int.Parse(x.Quality).CompareTo(int.Parse(y.Quality)));
                }

                // The formats were sorted tallest first by negating the height comparison. Quality
                // always comes from an int, so int.Parse cannot fail. Entries of equal height,
                // such as 1080p59 and 1080p, have no guaranteed order because List.Sort is not
                // stable.
                return videoInfo;
            }
            catch (Exception ex)
            {
                // Messages nest through the layers, for example "Failed to get video info: Error
                // running yt-dlp process: yt-dlp process exited with code 1: …".
                throw new Exception($"Failed to get video info: {ex.Message}", ex);
            }
        }

        public async Task<List<VideoFormat>> GetAvailableFormatsAsync(string url)
        {
            try
            {
                // Each call starts a full metadata run of yt-dlp.
                var videoInfo = await GetVideoInfoAsync(url);
                return videoInfo.AvailableFormats;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get available formats: {ex.Message}", ex);
            }
        }

        public async Task<string> DownloadVideoAsync(string url, string formatId, string outputPath)
        {
            try
            {
                // Determine if this is a special site that needs custom handling
                string arguments;
                // The sanitized values go on the command line. The raw url is used for the site
                // test and the raw outputPath for the file lookup afterwards.
                string argUrl = SanitizeArgument(url);
                string argOutput = SanitizeArgument(outputPath);
                string argFormat = SanitizeArgument(formatId);
                
                // The site is chosen by a substring test on the whole URL. For TikTok and
                // Instagram, formatId is ignored in favour of fixed selectors. Otherwise
                // "{formatId}+bestaudio" merges the chosen video stream with the best audio. Every
                // branch merges to mp4 and re-encodes audio to AAC at 192k through ffmpeg.
                if (url.Contains("tiktok.com"))
                {
                    // Special handling for TikTok
                    arguments = $"--format \"best[height<=1080]+bestaudio/best\" --merge-output-format mp4 --ffmpeg-location \"{_ffmpegPath}\" --postprocessor-args \"ffmpeg:-c:a aac -b:a 192k\" --output \"{argOutput}\" \"{argUrl}\"";
                }
                else if (url.Contains("instagram.com"))
                {
                    // Special handling for Instagram
                    arguments = $"--format \"best\" --merge-output-format mp4 --ffmpeg-location \"{_ffmpegPath}\" --postprocessor-args \"ffmpeg:-c:a aac -b:a 192k\" --output \"{argOutput}\" \"{argUrl}\"";
                }
                else
                {
                    // Standard YouTube and other sites
                    arguments = $"--format \"{argFormat}+bestaudio\" --merge-output-format mp4 --ffmpeg-location \"{_ffmpegPath}\" --postprocessor-args \"ffmpeg:-c:a aac -b:a 192k\" --output \"{argOutput}\" \"{argUrl}\"";
                }
                
                // A nonzero exit code throws here. Warnings on stderr with exit code 0 fall
                // through to the file search.
                var (output, error) = await RunYtDlpProcessAsync(arguments);
                
                if (!string.IsNullOrWhiteSpace(error))
                {
                    Console.WriteLine($"yt-dlp download error: {error}");
                }

                // Check if the file exists - but yt-dlp might have modified the filename
                if (File.Exists(outputPath))
                {
                    // An exact match on the requested path is returned first.
                    return outputPath;
                }
                
                // If file doesn't exist with exactly the same name, look for similar files
                string directory = Path.GetDirectoryName(outputPath);
                // yt-dlp can write a different name or extension than requested. For example, when
                // "clip.mp4" was asked for but "clip.webm" was written, the wildcard "*clip*"
                // finds it. Only video extensions count, and the newest creation time wins.
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(outputPath);
                
                var directoryInfo = new DirectoryInfo(directory);
                
                // Look for a file that might have been created with a slightly different name
                var files = directoryInfo.GetFiles("*" + fileNameWithoutExt + "*")
                                        .Where(f => IsVideoFile(f.Extension))
                                        .OrderByDescending(f => f.CreationTime)
                                        .ToList();
                
                if (files.Any())
                {
                    return files.First().FullName;
                }
                
                // If we still haven't found a file, try to locate any recently created video files
                var recentFiles = directoryInfo.GetFiles("*.*")
                                             .Where(f => IsVideoFile(f.Extension) && 
                                                     f.CreationTime > DateTime.Now.AddMinutes(-5))
                                             .OrderByDescending(f => f.CreationTime)
                                             .ToList();
                                             
                // As a last resort, any video file in the folder created within the last five
                // minutes is returned, newest first, whatever its name.
                if (recentFiles.Any())
                {
                    return recentFiles.First().FullName;
                }

                // Callers must handle a null result when no file was found.
                return null; // No file found
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to download video: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// The extension arrives with its leading dot, as FileInfo.Extension gives it, and is
        /// lowercased so ".MP4" also matches.
        /// </summary>
        private bool IsVideoFile(string extension)
        {
            string[] videoExtensions = { ".mp4", ".webm", ".mkv", ".avi", ".mov", ".flv", ".wmv", ".m4v" };
            return videoExtensions.Contains(extension.ToLower());
        }

        /// <summary>
        /// Removes every double quote, plus trailing backslashes, which would otherwise escape the
        /// closing quote; null becomes an empty string. For example, C:\out\"x"\ becomes C:\out\x.
        /// </summary>
        private static string SanitizeArgument(string value)
        {
            // Keep a value inside its quotes on the command line
            return value?.Replace("\"", "").TrimEnd('\\') ?? "";
        }

        private async Task<(string output, string error)> RunYtDlpProcessAsync(string arguments)
        {
            try
            {
                // UseShellExecute must be false for the streams to be redirected; UTF-8 decoding
                // keeps non-ASCII titles intact.
                var startInfo = new ProcessStartInfo
                {
                    FileName = _ytDlpPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                // Disposing releases the process handle when the method exits, including through
                // an exception.
                using var process = new Process { StartInfo = startInfo };
                process.Start();

                // stdout and stderr are read together, so a full stderr pipe cannot block yt-dlp,
                // and the process is then awaited.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                string output = await outputTask;
                string error = await errorTask;

                // Waiting for exit after both streams have closed makes ExitCode valid to read.
                await process.WaitForExitAsync();

                // The exception carries stderr, so the wrapped message shows yt-dlp's own reason.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"yt-dlp process exited with code {process.ExitCode}: {error}");
                }

                return (output, error);
            }
            catch (Exception ex)
            {
                // This also wraps failures to start the process, such as a missing or blocked
                // executable.
                throw new Exception($"Error running yt-dlp process: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Hosts are matched by substring, and the method returns "" for unknown hosts or URLs that
        /// fail to parse.
        /// </summary>
        private string ExtractVideoId(string url)
        {
            try
            {
                // The Uri constructor throws on relative or malformed input, and the catch below
                // turns that into "".
                var uri = new Uri(url);
                if (uri.Host.Contains("youtube.com"))
                {
                    var query = HttpUtility.ParseQueryString(uri.Query);
                    // ParseQueryString gives null when there is no "v" parameter, so VideoId can
                    // be null for youtube.com URLs in other shapes.
                    return query["v"];
                }
                else if (uri.Host.Contains("youtu.be"))
                {
                    return uri.AbsolutePath.TrimStart('/');
                }
                else if (uri.Host.Contains("tiktok.com"))
                {
                    // TikTok video ID is typically in the path after username
                    var segments = uri.AbsolutePath.Split('/');
                    foreach (var segment in segments)
                    {
                        // Returns the first path segment longer than 10 characters that has no
                        // hyphen. For example, "/@user/video/7234567890123456789" skips "@user"
                        // and "video" and returns the number.
                        if (segment.Length > 10 && !segment.Contains("-")) // TikTok IDs are typically longer without hyphens
                        {
                            return segment;
                        }
                    }
                }
                else if (uri.Host.Contains("instagram.com"))
                {
                    // Instagram post ID is typically after /p/ or /reel/
                    var segments = uri.AbsolutePath.Split('/');
                    foreach (var segment in segments)
                    {
                        // Only an all-digit segment over 10 characters counts; otherwise control
                        // falls through and returns "".
                        if (segment.Length > 10 && segment.All(char.IsDigit))
                        {
                            return segment;
                        }
                    }
                }
            }
            catch
            {
                // Ignore errors, just return empty string
            }
            return "";
        }

        /// <summary>
        /// Newtonsoft JValue implements IConvertible, so Convert works directly on JSON tokens.
        /// Null or unconvertible values become 0, so callers cannot tell a missing value from a
        /// real zero.
        /// </summary>
        private double SafeConvertToDouble(object value)
        {
            if (value == null)
                return 0;
            
            try
            {
                return Convert.ToDouble(value);
            }
            catch
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Convert.ToInt32 rounds a fractional value, so 1080.0 gives 1080, and a non-numeric
        /// string gives 0 through the catch.
        /// </summary>
        private int SafeConvertToInt(object value)
        {
            if (value == null)
                return 0;
            
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Used for byte sizes, where a missing or unreadable size becomes 0 and is shown as "N/A".
        /// </summary>
        private long SafeConvertToLong(object value)
        {
            if (value == null)
                return 0;
            
            try
            {
                return Convert.ToInt64(value);
            }
            catch
            {
                return 0;
            }
        }
    }
}

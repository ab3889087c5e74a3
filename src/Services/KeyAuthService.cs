/*
 * Handles licensing and self-update against a KeyAuth HTTP API. Every request first posts an init
 * form carrying this assembly's three-part version. License checks then post the key together with
 * the session id that init returned, and a key is saved in license.txt under application data only
 * after the server accepts it. An update check reads the init answer: the message "invalidver"
 * counts as an update, and its version and download fields are kept on this instance, so
 * DownloadAndInstallUpdateAsync needs an earlier check on the same instance. Update results go out
 * through three events as well as through return values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace YouTubeDownloader.Services
{
    /// <summary>
    /// Raised after every update check, whether or not an update was found. NewVersion and
    /// DownloadUrl carry whatever the instance last stored, which is null before any offer.
    /// </summary>
    public class UpdateAvailableEventArgs : EventArgs
    {
        public bool IsAvailable { get; set; }
        public string NewVersion { get; set; }
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// Progress is a percentage from 0 to 100. It stays at 0 during the download when the server
    /// sends no content length.
    /// </summary>
    public class UpdateProgressEventArgs : EventArgs
    {
        public double Progress { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// ErrorMessage is set only when Success is false.
    /// </summary>
    public class UpdateCompletedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public string NewVersion { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Talks to the KeyAuth API 1.2 by form posts: init with the program's version, then license
    /// with the saved key. The API address is read from the KEYAUTH_API_URL setting.
    /// </summary>
    public class KeyAuthService : IDisposable
    {
        private const string AppName = "YouTubeDownloader";
        // The owner id of the maker's KeyAuth account, which is not known here.
        private const string OwnerId = "";

        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Read once when the instance is built, so the environment variable must be set before
        /// construction to take effect.
        /// </summary>
        private readonly string _apiUrl = Environment.GetEnvironmentVariable("KEYAUTH_API_URL") ?? "https://keyauth.win/api/1.2/";
        private readonly string _version = typeof(KeyAuthService).Assembly.GetName().Version.ToString(3);
        private readonly string _licensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YouTubeDownloader", "license.txt");
        /// <summary>
        /// Set only by an update check that found an update. DownloadAndInstallUpdateAsync refuses
        /// to run while it is empty.
        /// </summary>
        private string _downloadUrl;

        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;
        public event EventHandler<UpdateProgressEventArgs> UpdateProgress;
        public event EventHandler<UpdateCompletedEventArgs> UpdateCompleted;

        public string NewVersion { get; private set; }

        public async Task<bool> CheckLicenseAsync()
        {
            // With no saved key, the server is not contacted at all.
            if (!File.Exists(_licensePath))
            {
                Debug.WriteLine("KeyAuthService: No saved license key");
                return false;
            }

            // Each call asks the server again. A failed request or an unreadable answer throws out
            // of this method instead of returning false.
            var (success, _) = await SendLicenseAsync(File.ReadAllText(_licensePath).Trim());
            return success;
        }

        /// <summary>
        /// Saves the key only when the server accepts it, and gives back the server's message.
        /// </summary>
        public async Task<(bool Success, string Message)> ActivateLicenseAsync(string key)
        {
            var (success, message) = await SendLicenseAsync(key);
            if (success)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_licensePath));
                // The key is written exactly as given; CheckLicenseAsync trims it when reading it
                // back.
                File.WriteAllText(_licensePath, key);
            }
            return (success, message);
        }

        public async Task<bool> CheckForUpdatesAsync()
        {
            var init = await InitAsync();
            // Only the message "invalidver" counts as an update. Any other answer, including a
            // failed init, leaves NewVersion and the download address as they were.
            bool isAvailable = init.Value<string>("message") == "invalidver";
            if (isAvailable)
            {
                NewVersion = init.Value<string>("version");
                _downloadUrl = init.Value<string>("download");
            }

            Debug.WriteLine($"KeyAuthService: Update available: {isAvailable}");
            UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs { IsAvailable = isAvailable, NewVersion = NewVersion, DownloadUrl = _downloadUrl });
            return isAvailable;
        }

        /// <summary>
        /// Downloads the installer named by the last update check into the temp folder and starts it.
        /// </summary>
        public async Task<bool> DownloadAndInstallUpdateAsync()
        {
            try
            {
                // Checked inside the try, so a missing address is reported through UpdateCompleted
                // and a false return like any other failure.
                if (string.IsNullOrEmpty(_downloadUrl))
                {
                    throw new Exception("No update download is available. Check for updates first.");
                }

                string installerPath = Path.Combine(Path.GetTempPath(), $"YouTubeDownloader-Setup-{NewVersion}.exe");
                // ResponseHeadersRead lets the body stream in chunks, so progress can be reported
                // as data arrives instead of after the whole file is buffered.
                using (var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;
                    using var source = await response.Content.ReadAsStreamAsync();
                    // File.Create overwrites an installer left by an earlier attempt at the same
                    // version.
                    using var target = File.Create(installerPath);
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        received += read;
                        // With 300000 bytes announced and 81920 received, progress is 27.3 and the
                        // status shows 27%. A missing or zero length leaves progress at 0.
                        double progress = total > 0 ? received * 100.0 / total.Value : 0;
                        UpdateProgress?.Invoke(this, new UpdateProgressEventArgs { Progress = progress, Status = $"Downloading update... {progress:F0}%" });
                    }
                }

                UpdateProgress?.Invoke(this, new UpdateProgressEventArgs { Progress = 100, Status = "Starting installer..." });
                // UseShellExecute lets the operating system open the file as a program; this
                // method does not wait for it to finish.
                Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
                UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs { Success = true, NewVersion = NewVersion });
                return true;
            }
            catch (Exception ex)
            {
                // Every failure ends here and is reported through UpdateCompleted, from the
                // missing address to the download or the start of the installer.
                Debug.WriteLine($"KeyAuthService: Update failed: {ex.Message}");
                UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs { Success = false, NewVersion = NewVersion, ErrorMessage = ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Init must succeed first. If it fails, its message is returned as the activation message;
        /// if it succeeds, its session id goes with the license request.
        /// </summary>
        private async Task<(bool Success, string Message)> SendLicenseAsync(string key)
        {
            var init = await InitAsync();
            if (!init.Value<bool>("success"))
            {
                return (false, init.Value<string>("message"));
            }

            var response = await PostAsync(new Dictionary<string, string>
            {
                ["type"] = "license",
                ["key"] = key,
                ["hwid"] = Environment.MachineName,
                ["sessionid"] = init.Value<string>("sessionid"),
                ["name"] = AppName,
                ["ownerid"] = OwnerId
            });
            Debug.WriteLine($"KeyAuthService: License answer: {response.Value<string>("message")}");
            return (response.Value<bool>("success"), response.Value<string>("message"));
        }

        private Task<JObject> InitAsync()
        {
            return PostAsync(new Dictionary<string, string>
            {
                ["type"] = "init",
                ["ver"] = _version,
                ["name"] = AppName,
                ["ownerid"] = OwnerId
            });
        }

        /// <summary>
        /// Any HTTP status is accepted. The body is parsed as a JSON object, and a body that is not
        /// one makes JObject.Parse throw.
        /// </summary>
        private async Task<JObject> PostAsync(Dictionary<string, string> form)
        {
            using var response = await _httpClient.PostAsync(_apiUrl, new FormUrlEncodedContent(form));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Disposes the shared HttpClient; the instance cannot send requests afterwards.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}

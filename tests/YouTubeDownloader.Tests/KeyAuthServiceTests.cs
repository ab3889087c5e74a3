/*
 * Tests KeyAuthService against a local Python server started for each test. KeyAuthServer picks a
 * free port, starts the script with a version and, optionally, an installer file to serve, waits
 * for its first output line and points KEYAUTH_API_URL at it. Each test builds the server before
 * the service, because the service reads that variable when it is constructed. Each test also gets
 * its own temporary application-data folder, so no license file carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using YouTubeDownloader.Services;

namespace YouTubeDownloader.Tests
{
    /// <summary>
    /// Starts stubs/keyauth_server.py on a free loopback port and points KEYAUTH_API_URL at it.
    /// </summary>
    public sealed class KeyAuthServer : IDisposable
    {
        private readonly Process _process;

        public string Address { get; }

        public KeyAuthServer(string version, string updateFile = null)
        {
            // Binding to port 0 lets the system choose a free port, which is then released so the
            // script can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Standard output is redirected so the constructor can wait for the server's first
            // line.
            var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "keyauth_server.py"), "--port", port.ToString(), "--version", version })
            {
                startInfo.ArgumentList.Add(argument);
            }
            if (updateFile != null)
            {
                startInfo.ArgumentList.Add("--update");
                startInfo.ArgumentList.Add(updateFile);
            }
            _process = Process.Start(startInfo);
            _process.StandardOutput.ReadLine(); // printed once it listens

            Address = $"http://127.0.0.1:{port}/";
            // The full API path goes into the variable, while Address stays the server root so
            // tests can check the download link against it.
            Environment.SetEnvironmentVariable("KEYAUTH_API_URL", Address + "api/1.2/");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    public class KeyAuthServiceTests
    {
        private readonly string _appData = Directory.CreateTempSubdirectory().FullName;

        public KeyAuthServiceTests()
        {
            // The application-data folder on Linux.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        }

        [Fact]
        public async Task ALicenseKeyIsRefusedAndNeverSaved()
        {
            using var server = new KeyAuthServer("1.0.0");
            using var service = new KeyAuthService();

            // No license.txt exists yet, so this returns false without calling the server.
            Assert.False(await service.CheckLicenseAsync());
            var (success, message) = await service.ActivateLicenseAsync("ABCD-EFGH-IJKL");

            Assert.False(success);
            Assert.Equal("Invalid license key.", message);
            // Searches every file under the temporary application-data folder, so no file at all
            // may have been written by the refused activation.
            Assert.Empty(Directory.GetFiles(_appData, "*", SearchOption.AllDirectories));
            Assert.False(await service.CheckLicenseAsync());
        }

        [Fact]
        public async Task ANewerVersionIsOfferedAndItsInstallerDownloaded()
        {
            // 300000 random bytes from a fixed seed give a repeatable installer larger than one
            // 81920-byte read buffer.
            var installer = new byte[300000];
            new Random(7).NextBytes(installer);
            string updateFile = Path.Combine(_appData, "setup.bin");
            File.WriteAllBytes(updateFile, installer);
            // The server is given version 2.0.0, and the test expects the check to report an
            // update.
            using var server = new KeyAuthServer("2.0.0", updateFile);
            using var service = new KeyAuthService();
            UpdateAvailableEventArgs offered = null;
            var progress = new List<double>();
            service.UpdateAvailable += (s, e) => offered = e;
            service.UpdateProgress += (s, e) => progress.Add(e.Progress);

            Assert.True(await service.CheckForUpdatesAsync());
            Assert.Equal("2.0.0", service.NewVersion);
            Assert.True(offered.IsAvailable);
            // The offered link points at the update path of the same local server.
            Assert.Equal(server.Address + "update", offered.DownloadUrl);

            // Whether the installer then starts on this machine is not asserted.
            await service.DownloadAndInstallUpdateAsync();
            // The file name is built from NewVersion, so it ends in 2.0.0. The file is written
            // before the start attempt, so the comparison holds whether or not the start succeeds.
            string downloaded = Path.Combine(Path.GetTempPath(), "YouTubeDownloader-Setup-2.0.0.exe");
            Assert.Equal(installer, File.ReadAllBytes(downloaded));
            // The final "Starting installer" event also adds 100 to this list, so more than one
            // entry needs at least one chunk event besides it.
            Assert.True(progress.Count > 1);
            // Deleted because the path is fixed within the shared temp folder.
            File.Delete(downloaded);
        }

        [Fact]
        public async Task TheCurrentVersionIsOfferedNoUpdate()
        {
            using var server = new KeyAuthServer("1.0.0");
            using var service = new KeyAuthService();
            UpdateAvailableEventArgs offered = null;
            UpdateCompletedEventArgs completed = null;
            service.UpdateAvailable += (s, e) => offered = e;
            service.UpdateCompleted += (s, e) => completed = e;

            Assert.False(await service.CheckForUpdatesAsync());
            Assert.False(offered.IsAvailable);

            // The check stored no address, so the download fails through the catch path and
            // UpdateCompleted reports Success as false.
            Assert.False(await service.DownloadAndInstallUpdateAsync());
            Assert.False(completed.Success);
        }
    }
}

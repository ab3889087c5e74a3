/*
 * Checks that history saved by one service instance loads back field by field in another. It also
 * checks that a fresh application-data folder gives an empty history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using YouTubeDownloader.Models;
using YouTubeDownloader.Services;

namespace YouTubeDownloader.Tests
{
    public class DownloadHistoryServiceTests
    {
        public DownloadHistoryServiceTests()
        {
            // The application-data folder on Linux.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        }

        [Fact]
        public void SavedHistoryLoadsBackAndNoFileMeansNoHistory()
        {
            // Runs before anything is saved, so the folder set in the constructor has no history
            // file yet.
            Assert.Empty(new DownloadHistoryService().LoadDownloadHistory());

            // Separate instances for saving and loading make the round trip go through the JSON
            // file.
            new DownloadHistoryService().SaveDownloadHistory(new List<DownloadHistoryItem>
            {
                new DownloadHistoryItem { VideoTitle = "Clip", Platform = "YouTube", DownloadDate = new DateTime(2026, 12, 1, 10, 30, 0), FileSize = 42, DownloadPath = "/videos/Clip.mp4" }
            });
            var item = Assert.Single(new DownloadHistoryService().LoadDownloadHistory());

            Assert.Equal("Clip", item.VideoTitle);
            Assert.Equal("YouTube", item.Platform);
            // The date and time must come back through JSON serialization unchanged.
            Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), item.DownloadDate);
            Assert.Equal(42, item.FileSize);
            Assert.Equal("/videos/Clip.mp4", item.DownloadPath);
        }
    }
}

/*
 * Keeps the download history as one indented JSON list in the user's application-data folder, read
 * and rewritten whole on each call. A missing file, or one holding JSON null, loads as an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using YouTubeDownloader.Models;

namespace YouTubeDownloader.Services
{
    public class DownloadHistoryService
    {
        private readonly string _historyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YouTubeDownloader", "download_history.json");

        public List<DownloadHistoryItem> LoadDownloadHistory()
        {
            if (!File.Exists(_historyPath))
            {
                return new List<DownloadHistoryItem>();
            }

            // Malformed JSON makes JsonConvert throw, and this method does not catch it.
            return JsonConvert.DeserializeObject<List<DownloadHistoryItem>>(File.ReadAllText(_historyPath))
                ?? new List<DownloadHistoryItem>();
        }

        public void SaveDownloadHistory(List<DownloadHistoryItem> history)
        {
            // Creates the application-data subfolder on first save, so saving works before any
            // other file exists there.
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath));
            File.WriteAllText(_historyPath, JsonConvert.SerializeObject(history, Formatting.Indented));
        }
    }
}

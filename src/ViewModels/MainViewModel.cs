/*
 * Backs the main window of a WPF downloader: it analyses a pasted link, offers that video's
 * formats, downloads one, keeps a saved history, and reports license and update state through
 * bindable properties and commands. CheckUrlAsync picks one of four YtDlpService instances by
 * substring match on the link and trims the format list when no license is active. It stores the
 * result in _currentVideoInfo and _currentVideoUrl. StartDownloadAsync re-checks the license
 * rules, passes that link and the chosen format to DownloadService, and appends a history entry
 * that DownloadHistoryService saves. Several setters notify commands, so the commands must exist
 * before those setters run.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using YouTubeDownloader.Commands;
using YouTubeDownloader.Models;
using YouTubeDownloader.Services;
using YouTubeDownloader.Views;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace YouTubeDownloader.ViewModels
{
    /// <summary>
    /// Every bound value goes through SetProperty from ViewModelBase. StatusMessage is one status
    /// line shared by analysis, download, license and update code, so each path overwrites the
    /// others' text unless it checks IsDownloading first, as the update code does.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// One YtDlpService per platform. CheckUrlAsync picks among them by the link, although the
        /// constructor builds all four the same way.
        /// </summary>
        private readonly YtDlpService _youtubeService;
        private readonly YtDlpService _tiktokService;
        private readonly YtDlpService _instagramService;
        private readonly YtDlpService _twitterService;
        private readonly DownloadService _downloadService;
        private readonly ThemeService _themeService;
        private readonly DownloadHistoryService _downloadHistoryService;
        /// <summary>
        /// Supplies the license check, the update check and the update install, and raises the
        /// three update events subscribed in the constructor. Dispose releases it.
        /// </summary>
        private readonly KeyAuthService _keyAuthService;
        private string _url;
        private string _videoTitle;
        private string _videoChannel;
        private string _videoDuration;
        private string _thumbnailUrl;
        private string _statusMessage;
        private string _progressText;
        private double _downloadProgress;
        private bool _isVideoInfoVisible;
        private bool _isDownloading;
        private VideoFormat _selectedFormat;
        /// <summary>
        /// Set by CheckUrlAsync after a successful analysis, with license trimming already applied.
        /// StartDownloadAsync reads its format list for the Instagram rule, and CanStartDownload
        /// tests it for null.
        /// </summary>
        private VideoInfo _currentVideoInfo;
        /// <summary>
        /// Captured at the start of CheckUrlAsync, before the analysis has succeeded. It is used as
        /// the link for DownloadVideoAsync and for the history entry.
        /// </summary>
        private string _currentVideoUrl;
        private bool _isDarkTheme;
        private string _downloadDirectory;
        private string _currentPage;
        private string _contentHeader;
        private string _headerIcon;
        private string _selectedNavigationItem;
        private string _progressETA;
        /// <summary>
        /// Display name of the platform chosen in CheckUrlAsync; copied into each history item's
        /// Platform.
        /// </summary>
        private string _platformType;
        private bool _isLicenseActivated;
        private bool _isUpdateAvailable;
        private string _updateVersion;
        private bool _isUpdating;
        private double _updateProgress;
        private string _updateStatus;
        /// <summary>
        /// Starts true so the restriction banners show until the startup license check has a
        /// result.
        /// </summary>
        private bool _isLicenseRestrictionsVisible = true;

        /// <summary>
        /// Builds services, commands and collections, loads history, and sets the first page and
        /// theme. It then subscribes to update events and starts the license check without awaiting
        /// it. That method catches its own exceptions, so the discarded task is not expected to
        /// carry a fault.
        /// </summary>
        public MainViewModel()
        {
            _youtubeService = new YtDlpService();
            _tiktokService = new YtDlpService();
            _instagramService = new YtDlpService();
            _twitterService = new YtDlpService();
            _downloadService = new DownloadService();
            _themeService = new ThemeService();
            _downloadHistoryService = new DownloadHistoryService();
            _keyAuthService = new KeyAuthService();
            
            // Initialize commands
            CheckUrlCommand = new AsyncRelayCommand(CheckUrlAsync, () => !string.IsNullOrWhiteSpace(Url));
            // The predicate reads only SelectedFormat and IsDownloading. Their setters, plus Url
            // and IsLicenseActivated, raise CanExecuteChanged on this command so the button
            // follows them. Commands are created before any of those setters can run, since each
            // setter casts and calls its command.
            StartDownloadCommand = new AsyncRelayCommand(StartDownloadAsync, () => SelectedFormat != null && !IsDownloading);
            OpenFolderCommand = new RelayCommand<string>(OpenFolder);
            PlayVideoCommand = new RelayCommand<string>(PlayVideo);
            ToggleThemeCommand = new RelayCommand(ToggleTheme);
            SelectDownloadFolderCommand = new RelayCommand(SelectDownloadFolder);
            ActivateLicenseCommand = new RelayCommand(ShowLicenseDialog);
            CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync);
            // Enabled only while an update is known and none is running. IsUpdateAvailable and
            // IsUpdating both re-evaluate it.
            DownloadUpdateCommand = new AsyncRelayCommand(DownloadUpdateAsync, () => IsUpdateAvailable && !IsUpdating);
            // The Download entry uses NavigateTo with an explicit header, while the other three
            // use NavigateToPage, which looks up the header itself. Both give the same header and
            // icon for this page.
            NavigateToDownloadCommand = new RelayCommand(() => NavigateTo("Download", "Download Center"));
            NavigateToHistoryCommand = new RelayCommand(() => NavigateToPage("History"));
            NavigateToSettingsCommand = new RelayCommand(() => NavigateToPage("Settings"));
            NavigateToAboutCommand = new RelayCommand(() => NavigateToPage("About"));
            // RemoveFromHistory receives the bound DownloadHistoryItem as the command parameter.
            RemoveFromHistoryCommand = new RelayCommand<DownloadHistoryItem>(RemoveFromHistory);
            ClearHistoryCommand = new RelayCommand(ClearHistory);
            HideLicenseRestrictionsCommand = new RelayCommand(HideLicenseRestrictions);
            
            // Initialize collections
            AvailableFormats = new ObservableCollection<VideoFormat>();
            // Both collections must exist before LoadDownloadHistory, which clears and fills
            // DownloadHistory.
            DownloadHistory = new ObservableCollection<DownloadHistoryItem>();
            
            // Load download history
            LoadDownloadHistory();
            
            // Set initial values
            DownloadDirectory = _downloadService.GetCurrentDownloadDirectory();
            // Default status text; the license check started at the end of the constructor
            // replaces it with the license outcome.
            StatusMessage = "Ready to download videos from YouTube, TikTok, Instagram, and X (Twitter).";
            
            // Set initial page
            CurrentPage = "Download";
            // Same values NavigateToPage sets for the Download page, assigned directly so the
            // header shows before any navigation.
            ContentHeader = "Download Center";
            HeaderIcon = "Download";
            SelectedNavigationItem = "Download";
            
            // Load saved theme
            IsDarkTheme = _themeService.LoadTheme();
            
            // Subscribe to update events
            _keyAuthService.UpdateAvailable += OnUpdateAvailable;
            // Handlers are attached before the license check starts, so an update event raised by
            // the background check it launches already has a receiver.
            _keyAuthService.UpdateProgress += OnUpdateProgress;
            _keyAuthService.UpdateCompleted += OnUpdateCompleted;
            
            // Check license when ViewModel is created
            _ = CheckLicenseOnStartupAsync();
        }
        
        /// <summary>
        /// Asks KeyAuthService whether a license is active and mirrors the answer into
        /// IsLicenseActivated and the banner visibility. It then writes a status line and starts an
        /// update check on the thread pool without awaiting it. An exception from the license check
        /// drops the app into the unlicensed state with restrictions shown.
        /// </summary>
        private async Task CheckLicenseOnStartupAsync()
        {
            try
            {
                Debug.WriteLine("CheckLicenseOnStartupAsync: Starting license check...");
                var isActivated = await _keyAuthService.CheckLicenseAsync();
                
                IsLicenseActivated = isActivated;
                IsLicenseRestrictionsVisible = !isActivated; // Hide banners when licensed
                if (!isActivated)
                {
                    // Spells out the limits that CheckUrlAsync and StartDownloadAsync enforce
                    // without a license.
                    StatusMessage = "License not activated. YouTube: max 360p. TikTok/X: Not available. Instagram: Only lowest quality.";
                }
                else
                {
                    StatusMessage = "License activated! All features available.";
                }
                Debug.WriteLine($"CheckLicenseOnStartupAsync: License check result: {isActivated}");
                
                // Do not await; run update check in background
                await Task.Yield();
                // The task from Task.Run is discarded, and the inner try/catch is the only handler
                // for errors in the update check. Its return value is only logged here; the
                // handlers subscribed in the constructor are what turn an update into view state.
                Task.Run(async () =>
                {
                    try
                    {
                        var updateAvailable = await _keyAuthService.CheckForUpdatesAsync();
                        Debug.WriteLine($"CheckLicenseOnStartupAsync: Update check result: {updateAvailable}");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"CheckLicenseOnStartupAsync: Update check error: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CheckLicenseOnStartupAsync: Exception: {ex.Message}");
                // Failure counts as unlicensed, so the same limits apply as when the check answers
                // false.
                IsLicenseActivated = false;
                IsLicenseRestrictionsVisible = true;
                StatusMessage = "License check failed. YouTube: max 360p. TikTok/X: Not available. Instagram: Only lowest quality.";
            }
        }
        
        /// <summary>
        /// Shows the license activation dialog
        /// </summary>
        private async void ShowLicenseDialog()
        {
            // async void because it is bound as a RelayCommand action, and the identifier must
            // match a DialogHost in the view. The close result is compared as text with two known
            // values. Any other result, or null when the dialog closes without one, leaves state
            // unchanged.
            var dialog = new NewLicenseDialog();
            // show dialog and wait for result
            var result = await DialogHost.Show(dialog, "RootDialog");

            // dialog returns a string result
            if (result != null)
            {
                // This branch sets IsLicenseActivated but leaves IsLicenseRestrictionsVisible as
                // it was.
                if (result.ToString() == "license_activated")
                {
                    // License activated; update restrictions
                    IsLicenseActivated = true;
                    StatusMessage = "License activated! All features available.";
                    
                    // Update command can execute since we're now licensed
                    ((AsyncRelayCommand)StartDownloadCommand).RaiseCanExecuteChanged();
                }
                else if (result.ToString() == "continue_without_license")
                {
                    // User chose to continue without license
                    StatusMessage = "Continuing without license. Some features may be limited.";
                }
            }
        }
        
        /// <summary>
        /// Read by CheckUrlAsync and StartDownloadAsync to decide restrictions, and passed on to
        /// DownloadVideoAsync. The setter raises CanExecuteChanged on StartDownloadCommand whether
        /// or not the value changed.
        /// </summary>
        public bool IsLicenseActivated
        {
            get => _isLicenseActivated;
            set
            {
                SetProperty(ref _isLicenseActivated, value);
                ((AsyncRelayCommand)StartDownloadCommand).RaiseCanExecuteChanged();
            }
        }

		/// <summary>
		/// Bound to the restriction banners; set from the startup license check and cleared by
		/// HideLicenseRestrictionsCommand.
		/// </summary>
		public bool IsLicenseRestrictionsVisible
		{
			get => _isLicenseRestrictionsVisible;
			set => SetProperty(ref _isLicenseRestrictionsVisible, value);
		}
        
        public ICommand ActivateLicenseCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public ICommand DownloadUpdateCommand { get; }
        
        // Update properties
        public bool IsUpdateAvailable
        {
            get => _isUpdateAvailable;
            set
            {
                // Notifying DownloadUpdateCommand keeps its button in step, since its predicate
                // reads this flag.
                SetProperty(ref _isUpdateAvailable, value);
                ((AsyncRelayCommand)DownloadUpdateCommand).RaiseCanExecuteChanged();
            }
        }
        
        /// <summary>
        /// Version text taken from the UpdateAvailable event.
        /// </summary>
        public string UpdateVersion
        {
            get => _updateVersion;
            set => SetProperty(ref _updateVersion, value);
        }
        
        /// <summary>
        /// Set true when DownloadUpdateAsync starts and back to false only on failure, so after a
        /// successful install the update command stays disabled.
        /// </summary>
        public bool IsUpdating
        {
            get => _isUpdating;
            set
            {
                SetProperty(ref _isUpdating, value);
                ((AsyncRelayCommand)DownloadUpdateCommand).RaiseCanExecuteChanged();
            }
        }
        
        /// <summary>
        /// Filled from UpdateProgress events and reset to 0 when an update download starts.
        /// </summary>
        public double UpdateProgress
        {
            get => _updateProgress;
            set => SetProperty(ref _updateProgress, value);
        }
        
        public string UpdateStatus
        {
            get => _updateStatus;
            set => SetProperty(ref _updateStatus, value);
        }
        
        /// <summary>
        /// Replaces the collection's contents with the stored items, newest DownloadDate first.
        /// Clearing and adding one by one keeps the same ObservableCollection instance the view is
        /// bound to, which the getter-only property requires.
        /// </summary>
        private void LoadDownloadHistory()
        {
            var history = _downloadHistoryService.LoadDownloadHistory();
            DownloadHistory.Clear();
            
            // Sort by download date (newest first)
            var sortedHistory = history.OrderByDescending(h => h.DownloadDate);
            foreach (var item in sortedHistory)
            {
                DownloadHistory.Add(item);
            }
        }
        
        /// <summary>
        /// Writes the whole collection each time, and is called after every add, remove and clear
        /// so the store matches the view. ToList gives the service a snapshot rather than the live
        /// collection.
        /// </summary>
        private void SaveDownloadHistory()
        {
            var historyList = DownloadHistory.ToList();
            _downloadHistoryService.SaveDownloadHistory(historyList);
        }

        /// <summary>
        /// Loaded from the saved preference in the constructor and flipped by ToggleTheme.
        /// </summary>
        public bool IsDarkTheme
        {
            get => _isDarkTheme;
            set
            {
                // The theme is applied only when SetProperty returns true. BeginInvoke queues the
                // switch on the UI dispatcher at Render priority instead of running it inside the
                // setter, and the lambda captures value.
                if (SetProperty(ref _isDarkTheme, value))
                {
                    // Apply theme asynchronously on the dispatcher
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        _themeService.SetTheme(value);
                    }), DispatcherPriority.Render);
                }
            }
        }

        public string DownloadDirectory
        {
            get => _downloadDirectory;
            set => SetProperty(ref _downloadDirectory, value);
        }

        /// <summary>
        /// NavigateTo and NavigateToPage set this and SelectedNavigationItem to the same string.
        /// </summary>
        public string CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }

        public string ContentHeader
        {
            get => _contentHeader;
            set => SetProperty(ref _contentHeader, value);
        }

        public string HeaderIcon
        {
            get => _headerIcon;
            set => SetProperty(ref _headerIcon, value);
        }

        public string SelectedNavigationItem
        {
            get => _selectedNavigationItem;
            set => SetProperty(ref _selectedNavigationItem, value);
        }

        public string Url
        {
            get => _url;
            set
            {
                SetProperty(ref _url, value);
                ((AsyncRelayCommand)CheckUrlCommand).RaiseCanExecuteChanged();
                ((AsyncRelayCommand)StartDownloadCommand).RaiseCanExecuteChanged();
            }
        }

        public string VideoTitle
        {
            get => _videoTitle;
            set => SetProperty(ref _videoTitle, value);
        }

        public string VideoChannel
        {
            get => _videoChannel;
            set => SetProperty(ref _videoChannel, value);
        }

        public string VideoDuration
        {
            get => _videoDuration;
            set => SetProperty(ref _videoDuration, value);
        }

        public string ThumbnailUrl
        {
            get => _thumbnailUrl;
            set => SetProperty(ref _thumbnailUrl, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string ProgressText
        {
            get => _progressText;
            set => SetProperty(ref _progressText, value);
        }

        /// <summary>
        /// ETA text from the download progress callback; cleared to empty when a download starts.
        /// </summary>
        public string ProgressETA
        {
            get => _progressETA;
            set => SetProperty(ref _progressETA, value);
        }

        public string PlatformType
        {
            get => _platformType;
            set => SetProperty(ref _platformType, value);
        }

        /// <summary>
        /// Copied from progress.Percentage in the progress callback and reset to 0 at the start of
        /// each download.
        /// </summary>
        public double DownloadProgress
        {
            get => _downloadProgress;
            set => SetProperty(ref _downloadProgress, value);
        }

        /// <summary>
        /// Hidden at the start of each analysis and shown only after one succeeds.
        /// </summary>
        public bool IsVideoInfoVisible
        {
            get => _isVideoInfoVisible;
            set => SetProperty(ref _isVideoInfoVisible, value);
        }

        /// <summary>
        /// True for the span of a download. The update code checks it so it leaves StatusMessage
        /// alone, and the setter re-evaluates StartDownloadCommand.
        /// </summary>
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                SetProperty(ref _isDownloading, value);
                ((AsyncRelayCommand)StartDownloadCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Reset to null at the start of each analysis and set to the first offered format after a
        /// successful one.
        /// </summary>
        public VideoFormat SelectedFormat
        {
            get => _selectedFormat;
            set
            {
                SetProperty(ref _selectedFormat, value);
                ((AsyncRelayCommand)StartDownloadCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Formats from the latest successful analysis after license trimming; cleared at the start
        /// of every analysis.
        /// </summary>
        public ObservableCollection<VideoFormat> AvailableFormats { get; }
        /// <summary>
        /// Bound history list, written to storage through SaveDownloadHistory.
        /// </summary>
        public ObservableCollection<DownloadHistoryItem> DownloadHistory { get; }

        // Commands
        public ICommand CheckUrlCommand { get; }
        public ICommand StartDownloadCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand PlayVideoCommand { get; }
        public ICommand ToggleThemeCommand { get; }
        public ICommand SelectDownloadFolderCommand { get; }
        public ICommand NavigateToDownloadCommand { get; }
        public ICommand NavigateToHistoryCommand { get; }
        public ICommand NavigateToSettingsCommand { get; }
        public ICommand NavigateToAboutCommand { get; }
        public ICommand RemoveFromHistoryCommand { get; }
        public ICommand ClearHistoryCommand { get; }
        public ICommand HideLicenseRestrictionsCommand { get; }

        /// <summary>
        /// Sets the page and the navigation selection to the given name and looks up header text
        /// and icon for it. An unknown name falls back to the Download header and icon, while
        /// CurrentPage still takes the name. For example, "Foo" gives CurrentPage "Foo" with header
        /// "Download Center".
        /// </summary>
        private void NavigateToPage(string page)
        {
            Debug.WriteLine($"NavigateToPage: Navigating to page '{page}'");
            
            CurrentPage = page;
            SelectedNavigationItem = page;
            
            switch (page)
            {
                case "Download":
                    ContentHeader = "Download Center";
                    HeaderIcon = "Download";
                    break;
                case "History":
                    ContentHeader = "Download History";
                    HeaderIcon = "History";
                    break;
                case "Settings":
                    ContentHeader = "Settings";
                    HeaderIcon = "Settings";
                    break;
                case "About":
                    ContentHeader = "About";
                    HeaderIcon = "Information";
                    break;
                default:
                    ContentHeader = "Download Center";
                    HeaderIcon = "Download";
                    break;
            }
            
            Debug.WriteLine($"NavigateToPage: Navigation completed. Header: '{ContentHeader}', Icon: '{HeaderIcon}'");
        }
        
        /// <summary>
        /// Goes through the IsDarkTheme setter so the change is both applied and notified.
        /// </summary>
        private void ToggleTheme()
        {
            Debug.WriteLine($"ToggleTheme: Toggling theme from {IsDarkTheme} to {!IsDarkTheme}");
            IsDarkTheme = !IsDarkTheme;
        }
        
        /// <summary>
        /// SelectDownloadDirectory returning true means a folder was chosen. The displayed path is
        /// then read back from the service, not taken from the dialog.
        /// </summary>
        private void SelectDownloadFolder()
        {
            Debug.WriteLine("SelectDownloadFolder: Opening folder selection dialog...");
            
            if (_downloadService.SelectDownloadDirectory())
            {
                DownloadDirectory = _downloadService.GetCurrentDownloadDirectory();
                StatusMessage = $"Download folder changed to: {DownloadDirectory}";
                Debug.WriteLine($"SelectDownloadFolder: Selected folder: {DownloadDirectory}");
            }
            else
            {
                Debug.WriteLine("SelectDownloadFolder: Folder selection cancelled");
            }
        }
        
        /// <summary>
        /// Opens Windows Explorer with the file highlighted using the /select switch; the path is
        /// quoted so spaces survive. A missing file or empty path only logs, with no message to the
        /// user.
        /// </summary>
        private void OpenFolder(string filePath)
        {
            Debug.WriteLine($"OpenFolder: Opening folder for file: {filePath}");
            
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                Debug.WriteLine("OpenFolder: Folder opened successfully");
            }
            else
            {
                Debug.WriteLine($"OpenFolder: File does not exist or path is empty: {filePath}");
            }
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the file with its associated application
        /// instead of trying to start it as a program. The Process object is not kept after Start.
        /// </summary>
        private void PlayVideo(string filePath)
        {
            Debug.WriteLine($"PlayVideo: Playing video: {filePath}");
            
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo(filePath)
                {
                    UseShellExecute = true
                };
                process.Start();
                Debug.WriteLine("PlayVideo: Video started successfully");
            }
            else
            {
                Debug.WriteLine($"PlayVideo: File does not exist or path is empty: {filePath}");
            }
        }
        
        /// <summary>
        /// Like NavigateToPage, but the header text comes from the caller, so only the icon is
        /// looked up. Unknown names get the Download icon.
        /// </summary>
        private void NavigateTo(string pageName, string headerText)
        {
            Debug.WriteLine($"NavigateTo: Navigating to page '{pageName}' with header '{headerText}'");
            
            // Update current page
            CurrentPage = pageName;
            ContentHeader = headerText;
            SelectedNavigationItem = pageName;
            
            // Set header icon based on page
            switch (pageName)
            {
                case "Download":
                    HeaderIcon = "Download";
                    break;
                case "History":
                    HeaderIcon = "History";
                    break;
                case "Settings":
                    HeaderIcon = "Settings";
                    break;
                case "About":
                    HeaderIcon = "Information";
                    break;
                default:
                    HeaderIcon = "Download";
                    break;
            }
            
            Debug.WriteLine($"NavigateTo: Navigation completed. Header icon set to '{HeaderIcon}'");
        }

        /// <summary>
        /// Resets the view, records the link, then fetches video information from the service for
        /// the detected platform. Without a license it trims the formats: YouTube keeps video
        /// formats up to 360p, Instagram keeps the single lowest video format, and TikTok and X are
        /// refused before any request. Any exception, including those refusals and quality text
        /// GetQualityValue cannot parse, ends in the catch, which sets the status and shows an
        /// ErrorDialog.
        /// </summary>
        private async Task CheckUrlAsync()
        {
            Debug.WriteLine($"CheckUrlAsync: Starting URL analysis for: {Url}");
            
            StatusMessage = "Analyzing URL...";
            IsVideoInfoVisible = false;
            // Old formats and the selection are dropped first, so a failed analysis leaves nothing
            // downloadable: the command's predicate needs a SelectedFormat.
            AvailableFormats.Clear();
            SelectedFormat = null;
            ((AsyncRelayCommand)StartDownloadCommand).RaiseCanExecuteChanged();
            // The download takes the analysed link, even if the URL box is edited afterwards.
            _currentVideoUrl = Url;

            try
            {
                Debug.WriteLine("CheckUrlAsync: Starting video info retrieval...");
                // Platforms are tested by plain substring in the order YouTube, TikTok, Instagram,
                // X, and the first match wins. Every branch that continues assigns videoInfo, and
                // the final else throws.
                VideoInfo videoInfo;
                // Detect the platform from the URL and set PlatformType
                if (Url.Contains("youtube.com") || Url.Contains("youtu.be"))
                {
                    Debug.WriteLine("CheckUrlAsync: Detected YouTube URL");
                    videoInfo = await _youtubeService.GetVideoInfoAsync(Url);
                    PlatformType = "YouTube";
                    if (!IsLicenseActivated)
                    {
                        Debug.WriteLine("CheckUrlAsync: License not activated, applying YouTube restrictions");
                        // Keeps video formats whose Quality, with every 'p' removed, parses to at
                        // most 360. For example, '240p' gives 240 and stays, while '720p' gives
                        // 720 and goes. Audio-only formats are dropped. The parse runs on
                        // uncleaned text, so a Quality still carrying 'N/A' fails TryParse and is
                        // excluded.
                        var restrictedFormats = videoInfo.AvailableFormats
                            .Where(f => !f.IsAudioOnly && 
                                      int.TryParse(f.Quality.Replace("p", ""), out int quality) && 
                                      quality <= 360)
                            .ToList();
                        RemoveNAFromQualityNames(restrictedFormats);
                        if (restrictedFormats.Any())
                        {
                            videoInfo.AvailableFormats = restrictedFormats;
                        }
                        else
                        {
                            // Fallback when nothing qualifies: the single non-audio format with
                            // the smallest GetQualityValue. For example, from 480p and 720p it
                            // keeps 480p. GetQualityValue throws on text it cannot parse, which
                            // aborts the analysis.
                            var lowestQuality = videoInfo.AvailableFormats
                                .Where(f => !f.IsAudioOnly)
                                .OrderBy(f => GetQualityValue(f.Quality))
                                .FirstOrDefault();
                            // With no video formats at all, the list from the service is left as
                            // it was.
                            if (lowestQuality != null)
                            {
                                // Remove (N/A) and N/A parts from the quality and display name
                                if (lowestQuality.Quality.Contains("N/A"))
                                    lowestQuality.Quality = lowestQuality.Quality.Replace("N/A", "").Trim();
                                if (lowestQuality.DisplayName.Contains("(N/A)"))
                                    lowestQuality.DisplayName = lowestQuality.DisplayName.Replace("(N/A)", "").Trim();
                                videoInfo.AvailableFormats = new List<VideoFormat> { lowestQuality };
                            }
                        }
                            // Runs on whichever list ended up in videoInfo, trimmed or not.
                            RemoveNAFromQualityNames(videoInfo.AvailableFormats);
                    }
                }
                else if (Url.Contains("tiktok.com"))
                {
                    Debug.WriteLine("CheckUrlAsync: Detected TikTok URL");
                    if (!IsLicenseActivated)
                    {
                        // Refused before any request to the service; the message reaches the user
                        // through the catch below.
                        throw new Exception("TikTok downloads require an activated license.");
                    }
                    videoInfo = await _tiktokService.GetVideoInfoAsync(Url);
                    PlatformType = "TikTok";
                    // All formats are kept, since this branch continues only with a license.
                    RemoveNAFromQualityNames(videoInfo.AvailableFormats);
                }
                else if (Url.Contains("instagram.com"))
                {
                    Debug.WriteLine("CheckUrlAsync: Detected Instagram URL");
                    // Instagram is fetched even without a license; the restriction is applied to
                    // the answer.
                    videoInfo = await _instagramService.GetVideoInfoAsync(Url);
                    PlatformType = "Instagram";
                    if (!IsLicenseActivated)
                    {
                        Debug.WriteLine("CheckUrlAsync: License not activated, applying Instagram restrictions");
                        // Find the lowest quality video format
                        var lowestQuality = videoInfo.AvailableFormats
                            .Where(f => !f.IsAudioOnly)
                            .OrderBy(f => GetQualityValue(f.Quality))
                            .FirstOrDefault();
                        // Same lowest-format rule as the YouTube fallback. StartDownloadAsync
                        // later recomputes the lowest format from this trimmed list and accepts
                        // only its FormatId.
                        if (lowestQuality != null)
                        {
                            // Remove (N/A) and N/A parts from the quality and display name
                            if (lowestQuality.Quality.Contains("N/A"))
                                lowestQuality.Quality = lowestQuality.Quality.Replace("N/A", "").Trim();
                            if (lowestQuality.DisplayName.Contains("(N/A)"))
                                lowestQuality.DisplayName = lowestQuality.DisplayName.Replace("(N/A)", "").Trim();
                            videoInfo.AvailableFormats = new List<VideoFormat> { lowestQuality };
                        }
                    }
                    RemoveNAFromQualityNames(videoInfo.AvailableFormats);
                }
                else if (Url.Contains("twitter.com") || Url.Contains("x.com"))
                {
                    Debug.WriteLine("CheckUrlAsync: Detected X/Twitter URL");
                    if (!IsLicenseActivated)
                    {
                        throw new Exception("X (Twitter) downloads require an activated license.");
                    }
                    videoInfo = await _twitterService.GetVideoInfoAsync(Url);
                    PlatformType = "X (Twitter)";
                    RemoveNAFromQualityNames(videoInfo.AvailableFormats);
                }
                else
                {
                    Debug.WriteLine("CheckUrlAsync: Invalid URL detected");
                    // Links that match none of the four platforms end here and reach the user
                    // through the catch.
                    throw new Exception("Invalid URL. Please use a valid YouTube, TikTok, Instagram, or X/Twitter URL.");
                }
                
                Debug.WriteLine($"CheckUrlAsync: Video info retrieved successfully. Title: {videoInfo.Title}, Formats: {videoInfo.AvailableFormats.Count}");
                
                // Stored only after every branch succeeded, so a failed analysis keeps the
                // previous value.
                _currentVideoInfo = videoInfo;
                VideoTitle = videoInfo.Title;
                VideoChannel = videoInfo.Channel;
                // Seconds become hh:mm:ss, for example 3725 gives 01:02:05.
                VideoDuration = TimeSpan.FromSeconds(videoInfo.Duration).ToString(@"hh\:mm\:ss");
                ThumbnailUrl = videoInfo.ThumbnailUrl;
                // The cleaning runs once more on the final list that is copied into
                // AvailableFormats.
                RemoveNAFromQualityNames(videoInfo.AvailableFormats);
                
                // Add format options
                foreach (var format in videoInfo.AvailableFormats)
                {
                    AvailableFormats.Add(format);
                }
                
                // Select first format
                if (AvailableFormats.Any())
                {
                    // The first format in service order becomes the default, which enables
                    // StartDownloadCommand through the SelectedFormat setter.
                    SelectedFormat = AvailableFormats.First();
                }
                
                IsVideoInfoVisible = true;
                // Only YouTube and Instagram reach this point without a license, because TikTok
                // and X threw earlier, so these two messages cover every unlicensed case.
                if (!IsLicenseActivated)
                {
                    if (Url.Contains("youtube.com") || Url.Contains("youtu.be"))
                        StatusMessage = "Video analysis complete. Only 360p or lower available (without license).";
                    else if (Url.Contains("instagram.com"))
                        StatusMessage = "Video analysis complete. Only lowest quality available (without license).";
                }
                else
                {
                    StatusMessage = "Video analysis complete. All qualities available.";
                }
                Debug.WriteLine("CheckUrlAsync: Video analysis completed successfully");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CheckUrlAsync: Exception: {ex.Message}");
                // The dialog is awaited, so the finally block runs only after the user closes it.
                // Its DataContext is an anonymous object carrying a Message property.
                StatusMessage = $"Error: {ex.Message}";
                // Show error dialog
                await DialogHost.Show(new YouTubeDownloader.Views.ErrorDialog { DataContext = new { Message = ex.Message } }, "RootDialog");
            }
            finally
            {
                // CheckUrlCommand is re-evaluated whatever the outcome.
                Debug.WriteLine("CheckUrlAsync: URL analysis process completed");
                ((AsyncRelayCommand)CheckUrlCommand).RaiseCanExecuteChanged();
            }
        }

        // Helper method to clean up quality names
        private void RemoveNAFromQualityNames(List<VideoFormat> formats)
        {
            // Cleans Quality and DisplayName of each format in place, so the same VideoFormat
            // objects held by videoInfo and AvailableFormats change. For example, '720p (N/A)'
            // becomes '720p' and 'N/A' alone becomes an empty string. Null or empty strings are
            // skipped.
            Debug.WriteLine($"RemoveNAFromQualityNames: Processing {formats.Count} formats");
            
            foreach (var format in formats)
            {
                if (!string.IsNullOrEmpty(format.Quality))
                {
                    // Remove (N/A), N/A, () parts from quality
                    format.Quality = format.Quality
                        .Replace("(N/A)", "")
                        .Replace("N/A", "")
                        .Replace("()", "")
                        .Replace("  ", " ") // Clean up extra spaces
                        .Trim();
                    
                    // A second pass catches a '()' formed by the first. For example, '(())'
                    // becomes '()' after the chained Replace and empty here.
                    if (format.Quality.Contains("()"))
                    {
                        format.Quality = format.Quality.Replace("()", "").Trim();
                    }
                }
                
                if (!string.IsNullOrEmpty(format.DisplayName))
                {
                    // Remove (N/A), N/A, () parts from display name
                    format.DisplayName = format.DisplayName
                        .Replace("(N/A)", "")
                        .Replace("N/A", "")
                        .Replace("()", "")
                        .Replace("  ", " ") // Clean up extra spaces
                        .Trim();
                    
                    // Same second pass as for Quality.
                    if (format.DisplayName.Contains("()"))
                    {
                        format.DisplayName = format.DisplayName.Replace("()", "").Trim();
                    }
                }
            }
            
            Debug.WriteLine("RemoveNAFromQualityNames: Quality names cleaned successfully");
        }

        private async Task StartDownloadAsync()
        {
            // Re-checks the license rules, downloads the selected format of the analysed link with
            // progress reporting, then records the file in history and offers to show it. The rule
            // checks throw before the try block and before IsDownloading is set. Their exceptions
            // therefore leave the method without the catch's status text or message box.
            Debug.WriteLine($"StartDownloadAsync: Starting download for URL: {Url}, Format: {SelectedFormat?.DisplayName}");
            
            // Guards direct calls; the command's predicate already requires a format.
            if (SelectedFormat == null) return;

            // License check - always performed
            if (!IsLicenseActivated)
            {
                // Without a license TikTok and X are not available
                if (Url.Contains("tiktok.com"))
                {
                    // These tests read the Url property, the current text box, while the download
                    // below uses _currentVideoUrl from the analysis.
                    throw new Exception("TikTok downloads require an activated license.");
                }
                if (Url.Contains("twitter.com") || Url.Contains("x.com"))
                {
                    throw new Exception("X (Twitter) downloads require an activated license.");
                }
                
                // YouTube: 360p limit
                if (Url.Contains("youtube.com") || Url.Contains("youtu.be"))
                {
                    // For '480p' this gives 480 and the download is refused, while '360p' passes.
                    // Unparseable text throws ArgumentException from GetQualityValue.
                    int qualityValue = GetQualityValue(SelectedFormat.Quality);
                    if (qualityValue > 360)
                    {
                        throw new Exception("YouTube: Only 360p or lower is available without a license.");
                    }
                }
                // Instagram: lowest quality only
                else if (Url.Contains("instagram.com"))
                {
                    // Without a prior analysis the list is empty, lowestQuality is null, and the
                    // check lets the format through.
                    var allFormats = _currentVideoInfo?.AvailableFormats ?? new List<VideoFormat>();
                    var lowestQuality = allFormats
                        .Where(f => !f.IsAudioOnly)
                        .OrderBy(f => GetQualityValue(f.Quality))
                        .FirstOrDefault();
                    
                    // Formats are compared by FormatId, so a different object with the same id
                    // still passes.
                    if (lowestQuality != null && SelectedFormat.FormatId != lowestQuality.FormatId)
                    {
                        throw new Exception("Instagram: Only the lowest quality is available without a license.");
                    }
                }
            }

            // Set UI state
            IsDownloading = true;
            // IsDownloading disables StartDownloadCommand for the duration; the finally block
            // clears it on success and on failure.
            DownloadProgress = 0;
            ProgressText = "Starting download...";
            ProgressETA = "";

            try
            {
                Debug.WriteLine("StartDownloadAsync: Starting download process...");
                
                // The service calls this with progress reports; null reports are ignored, and each
                // other report overwrites percentage, status text and ETA.
                var progressCallback = new Action<DownloadProgress>(progress =>
                {
                    if (progress != null)
                    {
                        DownloadProgress = progress.Percentage;
                        ProgressText = progress.Status;
                        ProgressETA = progress.ETA;
                    }
                });
                
                // Pass the license status to the download service
                string filePath = await _downloadService.DownloadVideoAsync(_currentVideoUrl, SelectedFormat, VideoTitle, progressCallback, IsLicenseActivated);
                
                // FileInfo below reads the size of this file from disk. A path that does not exist
                // throws FileNotFoundException, and the download is then reported as an error.
                Debug.WriteLine($"StartDownloadAsync: Download completed. File saved to: {filePath}");
                
                // Add to download history
                var historyItem = new DownloadHistoryItem
                {
                    VideoTitle = VideoTitle,
                    VideoUrl = _currentVideoUrl,
                    Channel = VideoChannel,
                    ThumbnailUrl = ThumbnailUrl,
                    Format = SelectedFormat.DisplayName,
                    DownloadDate = DateTime.Now,
                    DownloadPath = filePath,
                    FileName = Path.GetFileName(filePath),
                    FileSize = new FileInfo(filePath).Length,
                    Platform = PlatformType
                };
                
                // Add appends at the end, so the new entry sits after older ones until
                // LoadDownloadHistory or SortDownloadHistory next orders the list. Saving straight
                // after keeps the store current.
                DownloadHistory.Add(historyItem);
                SaveDownloadHistory();
                Debug.WriteLine("StartDownloadAsync: Download added to history");
                
                // Show success dialog
                var dialog = new YouTubeDownloader.Views.SuccessDialog 
                { 
                    DataContext = new { Message = $"Successfully downloaded '{VideoTitle}'!" }
                };
                // The success dialog can close with 'view_history', which switches to the History
                // page; any other result only closes it.
                var result = await DialogHost.Show(dialog, "RootDialog");
                
                // Handle dialog result - navigate to history if requested
                if (result is string resultString && resultString == "view_history")
                {
                    Debug.WriteLine("StartDownloadAsync: User chose to view history");
                    NavigateToPage("History");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"StartDownloadAsync: Exception: {ex.Message}");
                StatusMessage = $"Error during download: {ex.Message}";
                ProgressText = "Error during download";
                
                // Download errors use a blocking MessageBox, not the DialogHost that CheckUrlAsync
                // uses.
                MessageBox.Show($"Error during download:\n{ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Debug.WriteLine("StartDownloadAsync: Download process completed");
                // Always runs, which re-enables StartDownloadCommand through the setter.
                IsDownloading = false;
            }
        }

        /// <summary>
        /// Reorders DownloadHistory newest first in place. ToList is required: OrderByDescending is
        /// lazy over this same collection, so without it Clear would empty the source before the
        /// sorted items were read.
        /// </summary>
        private void SortDownloadHistory()
        {
            Debug.WriteLine($"SortDownloadHistory: Sorting {DownloadHistory.Count} items");
            
            var sortedHistory = DownloadHistory.OrderByDescending(item => item.DownloadDate).ToList();
            DownloadHistory.Clear();
            foreach (var item in sortedHistory)
            {
                DownloadHistory.Add(item);
            }
            
            Debug.WriteLine("SortDownloadHistory: History sorted successfully");
        }

        /// <summary>
        /// True only when an analysis has succeeded, a format is selected and no download runs; it
        /// logs each part of the test.
        /// </summary>
        private bool CanStartDownload()
        {
            bool canDownload = _currentVideoInfo != null && SelectedFormat != null && !IsDownloading;
            Debug.WriteLine($"CanStartDownload: {canDownload} (VideoInfo: {_currentVideoInfo != null}, Format: {SelectedFormat != null}, NotDownloading: {!IsDownloading})");
            return canDownload;
        }

        /// <summary>
        /// ObservableCollection.Remove uses the type's equality, which is reference equality unless
        /// DownloadHistoryItem overrides Equals; the list is then saved. item must not be null,
        /// since its title is logged first.
        /// </summary>
        private void RemoveFromHistory(DownloadHistoryItem item)
        {
            Debug.WriteLine($"RemoveFromHistory: Removing item '{item.VideoTitle}' from history");
            DownloadHistory.Remove(item);
            SaveDownloadHistory();
        }

        /// <summary>
        /// Saves the empty list, so the stored history is gone too.
        /// </summary>
        private void ClearHistory()
        {
            Debug.WriteLine("ClearHistory: Clearing all download history");
            DownloadHistory.Clear();
            SaveDownloadHistory();
        }

        /// <summary>
        /// Only hides the banners; the license limits stay in force.
        /// </summary>
        private void HideLicenseRestrictions()
        {
            Debug.WriteLine("HideLicenseRestrictions: Hiding license restrictions");
            IsLicenseRestrictionsVisible = false;
        }

        private int GetQualityValue(string quality)
        {
            // Removes every 'p', not only a trailing one, and parses the rest as an integer:
            // '720p' gives 720 and '1080p' gives 1080. Text that does not parse throws
            // ArgumentException instead of returning a default. The OrderBy calls in CheckUrlAsync
            // and StartDownloadAsync let that exception travel up.
            Debug.WriteLine($"GetQualityValue: Parsing quality '{quality}'");
            
            // Extract numeric value from quality string (e.g. "720p" -> 720)
            if (int.TryParse(quality.Replace("p", ""), out int value))
            {
                Debug.WriteLine($"GetQualityValue: Parsed value: {value}");
                return value;
            }
            
            Debug.WriteLine($"GetQualityValue: Failed to parse quality '{quality}'");
            throw new ArgumentException("Invalid quality format");
        }
        
        /// <summary>
        /// Manual update check. It takes over StatusMessage only when no download runs; during a
        /// download the earlier text is put back and the result is only logged. Errors go to the
        /// status line, or only to the log while downloading.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                // Preserve current status message during download
                var originalStatusMessage = StatusMessage;
                
                if (!IsDownloading)
                {
                    StatusMessage = "Checking for updates...";
                }
                
                Debug.WriteLine("CheckForUpdatesAsync: Starting manual update check...");
                var updateAvailable = await _keyAuthService.CheckForUpdatesAsync();
                Debug.WriteLine($"CheckForUpdatesAsync: Manual update check result: {updateAvailable}");
                
                if (!IsDownloading)
                {
                    if (updateAvailable)
                    {
                        // NewVersion is read from the service after the check; this method does
                        // not set IsUpdateAvailable itself.
                        StatusMessage = $"Update available! Version {_keyAuthService.NewVersion} is ready to download.";
                    }
                    else
                    {
                        StatusMessage = "You are using the latest version.";
                    }
                }
                else
                {
                    // Keep download status, just log the update check result
                    StatusMessage = originalStatusMessage;
                    Debug.WriteLine($"Update check completed during download. Update available: {updateAvailable}");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CheckForUpdatesAsync: Exception: {ex.Message}");
                
                if (!IsDownloading)
                {
                    StatusMessage = "Error checking for updates: " + ex.Message;
                }
            }
        }
        
        /// <summary>
        /// Marks an update as running and asks KeyAuthService to download and install it. Success
        /// needs no handling here. A false result or an exception clears IsUpdating so the command
        /// can be used again, while success leaves it set.
        /// </summary>
        private async Task DownloadUpdateAsync()
        {
            try
            {
                Debug.WriteLine("DownloadUpdateAsync: Starting update download...");
                IsUpdating = true;
                UpdateProgress = 0;
                UpdateStatus = "Starting update download...";
                StatusMessage = "Downloading update in background...";
                
                var success = await _keyAuthService.DownloadAndInstallUpdateAsync();
                Debug.WriteLine($"DownloadUpdateAsync: Download result: {success}");
                
                if (!success)
                {
                    UpdateStatus = "Update failed. Check the status message for details.";
                    IsUpdating = false;
                    StatusMessage = "Update failed. You may need administrator privileges or try manual download.";
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"DownloadUpdateAsync: Exception: {ex.Message}");
                UpdateStatus = "Update error: " + ex.Message;
                IsUpdating = false;
                
                // The error category is chosen by substring matches on the exception message;
                // the access match ignores case ("Access to the path ... is denied").
                if (ex.Message.Contains("access", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("permission"))
                {
                    StatusMessage = "Update failed: Administrator privileges required. Try running as administrator or download manually.";
                }
                else if (ex.Message.Contains("network") || ex.Message.Contains("download"))
                {
                    // Both of these tests are case-sensitive, unlike the access test above.
                    StatusMessage = "Update failed: Network error. Check your internet connection and try again.";
                }
                else
                {
                    StatusMessage = $"Update error: {ex.Message}. Try manual download if the problem persists.";
                }
            }
        }
        
        /// <summary>
        /// Handler for KeyAuthService.UpdateAvailable. It copies availability and version into
        /// bound state, which also re-evaluates DownloadUpdateCommand. An event with IsAvailable
        /// false clears the flag but leaves the status line alone.
        /// </summary>
        private void OnUpdateAvailable(object sender, UpdateAvailableEventArgs e)
        {
            Debug.WriteLine($"OnUpdateAvailable called: IsAvailable={e.IsAvailable}, NewVersion='{e.NewVersion}', DownloadUrl='{e.DownloadUrl}'");
            IsUpdateAvailable = e.IsAvailable;
            UpdateVersion = e.NewVersion;
            
            if (e.IsAvailable)
            {
                if (!IsDownloading)
                {
                    StatusMessage = $"New version {e.NewVersion} is available! Click 'Download Update' to install.";
                }
                else
                {
                    // If downloading, don't change status message
                    Debug.WriteLine($"Update available during download: {e.NewVersion}");
                }
            }
        }
        
        /// <summary>
        /// Mirrors each progress report from the update download into the bound progress and
        /// status.
        /// </summary>
        private void OnUpdateProgress(object sender, UpdateProgressEventArgs e)
        {
            Debug.WriteLine($"OnUpdateProgress called: Progress={e.Progress}, Status='{e.Status}'");
            UpdateProgress = e.Progress;
            UpdateStatus = e.Status;
        }
        
        /// <summary>
        /// Final report of an update install. Success keeps IsUpdating true. Failure picks a status
        /// message by case-sensitive substring tests, so unlike the catch in DownloadUpdateAsync,
        /// 'Access denied' here falls through to the generic message.
        /// </summary>
        private void OnUpdateCompleted(object sender, UpdateCompletedEventArgs e)
        {
            Debug.WriteLine($"OnUpdateCompleted called: Success={e.Success}, NewVersion='{e.NewVersion}', ErrorMessage='{e.ErrorMessage}'");
            
            if (e.Success)
            {
                UpdateStatus = $"Update completed successfully! Application will restart...";
                StatusMessage = $"Update completed! Application will restart automatically...";
            }
            else
            {
                UpdateStatus = $"Update failed: {e.ErrorMessage}";
                
                // Provide specific error messages
                if (string.IsNullOrEmpty(e.ErrorMessage))
                {
                    // An empty or null error message is shown as a likely privileges problem.
                    StatusMessage = "Update failed. You may need administrator privileges or try manual download.";
                }
                else if (e.ErrorMessage.Contains("access") || e.ErrorMessage.Contains("permission"))
                {
                    StatusMessage = "Update failed: Administrator privileges required. Try running as administrator or download manually.";
                }
                else if (e.ErrorMessage.Contains("network") || e.ErrorMessage.Contains("download"))
                {
                    StatusMessage = "Update failed: Network error. Check your internet connection and try again.";
                }
                else
                {
        
                    StatusMessage = $"Update failed: {e.ErrorMessage}. Try manual download if the problem persists.";
                }
                
                IsUpdating = false;
            }
        }
        
        /// <summary>
        /// Releases the KeyAuthService; the ?. operator makes the call a no-op if the field were
        /// null.
        /// </summary>
        public void Dispose()
        {
            Debug.WriteLine("MainViewModel: Disposing...");
            _keyAuthService?.Dispose();
            Debug.WriteLine("MainViewModel: Disposed");
        }
    }
} 

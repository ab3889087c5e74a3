using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace YouTubeDownloader.Services
{
    public class ThemeService
    {
        private readonly string _themePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YouTubeDownloader", "theme.txt");

        /// <summary>
        /// The saved choice, true for dark; light when nothing is saved.
        /// </summary>
        public bool LoadTheme()
        {
            return File.Exists(_themePath) && bool.TryParse(File.ReadAllText(_themePath).Trim(), out bool isDark) && isDark;
        }

        /// <summary>
        /// Replaces the brushes that the windows use through DynamicResource, then saves the choice.
        /// </summary>
        public void SetTheme(bool isDark)
        {
            var resources = Application.Current.Resources;
            resources["BackgroundBrush"] = new SolidColorBrush(isDark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Colors.White);
            resources["SurfaceBrush"] = new SolidColorBrush(isDark ? Color.FromRgb(0x2D, 0x2D, 0x30) : Color.FromRgb(0xF0, 0xF0, 0xF0));
            resources["ForegroundBrush"] = new SolidColorBrush(isDark ? Colors.WhiteSmoke : Colors.Black);

            Directory.CreateDirectory(Path.GetDirectoryName(_themePath));
            File.WriteAllText(_themePath, isDark.ToString());
        }
    }
}

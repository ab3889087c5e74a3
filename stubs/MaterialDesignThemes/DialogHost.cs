// Stand-in for MaterialDesignThemes.Wpf.DialogHost: the MaterialDesignThemes package is not served
// here. Only the members the program uses: Identifier, Show and CloseDialogCommand. Show puts the
// content up in a modal window owned by the host's window and completes with the parameter that
// CloseDialogCommand is executed with, or null when the dialog is closed another way.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        private static readonly HashSet<DialogHost> _loadedHosts = new HashSet<DialogHost>();

        public static RoutedCommand CloseDialogCommand { get; } = new RoutedCommand();

        public string Identifier { get; set; }

        public DialogHost()
        {
            Loaded += (s, e) => _loadedHosts.Add(this);
            Unloaded += (s, e) => _loadedHosts.Remove(this);
        }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            var host = _loadedHosts.FirstOrDefault(h => Equals(h.Identifier, dialogIdentifier))
                ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");

            var result = new TaskCompletionSource<object>();
            var window = new Window
            {
                Owner = Window.GetWindow(host),
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Title = Window.GetWindow(host)?.Title
            };
            window.CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) =>
            {
                result.TrySetResult(e.Parameter);
                window.Close();
            }));
            window.Closed += (s, e) => result.TrySetResult(null);

            // Shown after Show returns, so the caller gets the task while the dialog is modal.
            host.Dispatcher.BeginInvoke(new Action(() => window.ShowDialog()));
            return result.Task;
        }
    }
}

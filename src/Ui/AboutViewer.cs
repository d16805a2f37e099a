/*
 * Shows a modal About window with the app, plugin and EFR versions and a logo. Show reads the EFR
 * state on the caller's thread, then starts a separate STA thread that builds a WPF window owned
 * by the host's main window, and blocks in Join until that window closes, updating the progress
 * bar message at each stage.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaAt.Ui
{
    internal static class AboutViewer
    {
        public static void Show(IViewManager vm)
        {
            if (vm == null) throw new ArgumentNullException(nameof(vm));

            vm.ChangeProgressBarMessage("Reading EFR state...");

            EfrState efrState = null;
            // A failed read is only logged; the null state makes the view show the EFR-unavailable
            // text instead of a version.
            try
            {
                efrState = EfstaAtService.GetEfrState(logFullInfo: true);
            }
            catch (Exception e)
            {
                Helpers.Log.Error($"Couldn't get EFR state. {e.GetType().FullName}: {e.Message}");
            }

            vm.ChangeProgressBarMessage("Waiting for the modal window to open...");
            var thread = new Thread(EntryPoint);
            // WPF windows need a single-threaded apartment, so the thread is marked STA before
            // Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(efrState);
            PluginContext.Log.Info("Opened about window");

            vm.ChangeProgressBarMessage("Waiting for the modal window to close");
            // Blocks the caller until EntryPoint returns, which happens after the dialog closes or
            // when no parent window was found.
            thread.Join();
            PluginContext.Log.Info("Closed about window");
        }

        private static void EntryPoint(object args)
        {
            var efrState = (EfrState) args;
            // Logs exceptions escaping this thread's dispatcher without marking them handled.
            Dispatcher.CurrentDispatcher.UnhandledException += (s, e) =>
            {
                PluginContext.Log.Error("Unhandled exception in the UI thread", e.Exception);
            };
            var window = CreateChildWindow();
            if ( window == null )
            {
                return;
            }
            window.Content = CreateView(efrState);
            window.ShowDialog();
            window.Dispatcher.InvokeShutdown();
        }

        private static Uri GetImageUrl() => new Uri(ConfigService.Config.ImageUrl);

        private static ImageSource CreateLogoImage()
        {
            var image = new BitmapImage();
            // UriSource has to be set between BeginInit and EndInit; the image loads from the
            // configured ImageUrl.
            image.BeginInit();
            image.UriSource = GetImageUrl();
            image.EndInit();
            return image;
        }

        private static Window CreateChildWindow()
        {
            var parentWindow = TryFindBraratroFrontWindow();
            // Without a single host process there is no owner, and no window is shown.
            if (parentWindow.HasValue == false)
            {
                return null;
            }

            var childWindow = new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Title = "About EFR",
                ShowActivated = true,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var windowInteropHelper = new WindowInteropHelper(childWindow);
            // The owner is a native handle, so it is set through WindowInteropHelper; this lets
            // CenterOwner center the dialog over the host window.
            windowInteropHelper.Owner = parentWindow.Value;
            return childWindow;
        }

        /// <summary>
        /// Labels come from resources, and the app and plugin versions from the stored
        /// configuration.
        /// </summary>
        private static UserControl CreateView(EfrState efrState) => new AboutView
        {
            txtAppVersionLabel = {Text = EfstaAtResources.AppVersion},
            txtAppVersion = {Text = ConfigService.Config.LastAppVersion},
            txtPluginVersionLabel = {Text = EfstaAtResources.PluginVersion},
            txtPluginVersion = {Text = ConfigService.Config.LastPluginVersion},
            txtEfrVersionLabel = {Text = EfstaAtResources.EfrVersion},
            txtEfrVersion = {Text = efrState?.Version ?? EfstaAtResources.EfrUnavailable},
            imgLogo = {Source = CreateLogoImage()}
        };

        private static IntPtr? TryFindBraratroFrontWindow()
        {
            var processes = Process.GetProcessesByName("braratroFront.Net");
            // Zero or several matching processes count as not found, so the main window handle is
            // taken only when exactly one process exists.
            if (processes.Length != 1)
            {
                PluginContext.Log.Warn($"There are {processes.Length} processes with name {"braratroFront.Net"}");
                return null;
            }

            return processes.Single().MainWindowHandle;
        }
    }
}

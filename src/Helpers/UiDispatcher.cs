/*
 * Starts a WPF Application on its own STA thread when the AppDomain has none, blocks the caller
 * until it is running, and later shuts it down through its dispatcher; while an Application
 * exists, a further initialize call does nothing.
 */
using System.Threading;
using System.Windows;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class UiDispatcher
    {
        public static void InitializeUiDispatcher()
        {
            // Only one Application may exist per AppDomain, so an existing one, on whatever
            // thread, is reused.
            if (Application.Current != null)
                return;

            using (ManualResetEvent uiThreadStartedSignal = new ManualResetEvent(false))
            {
                Thread uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the dispatcher loop alive with no windows open, so
                    // it ends only through ShutdownUiDispatcher.
                    Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        // Unsubscribe
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Ждём пока в UI потоке сработает Run()
                uiThreadStartedSignal.WaitOne();
            }
        }

        public static void ShutdownUiDispatcher()
        {
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}

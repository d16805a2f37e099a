/*
 * Caches the host's terminals group, restaurant and terminal, and keeps the restaurant and
 * terminal current from host notifications. The Subscribe methods feed the BehaviorSubjects behind
 * CurrentRestaurant and CurrentTerminal, so their handles must be kept for those values to follow
 * the host. GetSAFTReport runs a UI flow that asks for a date range, fetches the SAF-T archive and
 * saves it to a file.
 */
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using Microsoft.Win32;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class RestaurantHelpers
    {
        /// <summary>
        /// Characters removed from the department code and the terminal name when building
        /// transaction identifiers.
        /// </summary>
        private static readonly char[] Separators = {' ', '-', '_', '+'};

        #region Restaurant

        /// <summary>
        /// Resolved on first use; Single requires the host to report exactly one terminals group.
        /// </summary>
        private static readonly System.Lazy<ITerminalsGroup> CurrentGroupInternal = new System.Lazy<ITerminalsGroup>(() => PluginContext.Operations.GetTerminalsGroups().Single());
        internal static ITerminalsGroup CurrentGroup => CurrentGroupInternal.Value;

        private static readonly BehaviorSubject<IRestaurant> CurrentRestaurantInternal = new BehaviorSubject<IRestaurant>(PluginContext.Operations.GetRestaurant());
        internal static IRestaurant CurrentRestaurant => CurrentRestaurantInternal.Value;

        /// <summary>
        /// Skip(1) hides the value held at subscription time, so subscribers see only later
        /// updates.
        /// </summary>
        internal static System.IObservable<IRestaurant> RestaurantPropertiesChanged => CurrentRestaurantInternal.Skip(1);

        internal static System.IDisposable SubscribeRestaurantChanges()
        {
            // StartWith gives DistinctUntilChanged the cached restaurant as its baseline, and
            // Skip(1) drops that baseline, so only notifications that change a field in the key
            // tuple reach the subject.
            return PluginContext.Notifications.RestaurantChanged
                .StartWith(CurrentRestaurantInternal.Value)
                .DistinctUntilChanged(r => (r.LegalName, r.LegalAddress, r.TaxId, r.AccountingReasonCode, r.DepartmentCode, r.RegistrationNumber,
                    r.LegalAddressDetailed?.Country, (r.LegalAddressDetailed?.City, r.LegalAddressDetailed?.ZipCode)))
                .Skip(1)
                .Subscribe(CurrentRestaurantInternal);
        }

        internal static string GetCurrencySymbol()
        {
            return CurrentRestaurant.Currency.FormatInfo.CurrencySymbol;
        }

        internal static string GetCompanyName()
        {
            return CurrentRestaurant.LegalName;
        }

        internal static string TransactionLocation
        {
            get
            {
                // The pieces between separators are joined, so "AB-12 3" becomes "AB123"; a code
                // made only of separators gives null.
                var transactionLocation = string.Join(string.Empty, CurrentRestaurant.DepartmentCode.Split(Separators, System.StringSplitOptions.RemoveEmptyEntries));
                return transactionLocation.Equals(string.Empty) ? null : transactionLocation;
            }
        }

        #endregion Restaurant

        #region Terminal

        internal static ITerminal CurrentTerminal => CurrentTerminalInternal.Value;
        private static readonly BehaviorSubject<ITerminal> CurrentTerminalInternal = new BehaviorSubject<ITerminal>(PluginContext.Operations.GetHostTerminal());

        internal static System.IObservable<ITerminal> TerminalPropertiesChanged => CurrentTerminalInternal.Skip(1);

        internal static System.IDisposable SubscribeTerminalChanges()
        {
            // Only changes to the host terminal pass the filter, and only a changed Name is passed
            // on.
            return PluginContext.Notifications.TerminalChanged
                .Select(args => args.Entity)
                .Where(t => t.Equals(CurrentTerminal))
                .StartWith(CurrentTerminalInternal.Value)
                .DistinctUntilChanged(t => t.Name)
                .Skip(1)
                .Subscribe(CurrentTerminalInternal);
        }

        internal static string TransactionTerminal
        {
            get
            {
                // Strips separators the same way as TransactionLocation, but an empty result stays
                // an empty string instead of null.
                var transactionTerminal = string.Join(string.Empty, CurrentTerminal.Name.Split(Separators, System.StringSplitOptions.RemoveEmptyEntries));
                return transactionTerminal;
            }
        }

        #endregion Terminal

        #region SAFT

        /// <summary>
        /// Dispatcher.Invoke runs the whole flow synchronously on the UI thread, and cancelling
        /// either calendar ends it without a message.
        /// </summary>
        internal static void GetSAFTReport((IViewManager viewManager, IReceiptPrinter receiptPrinter) param)
        {
            {
                //Prepare code to run in UIContext
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    var dateFrom = param.viewManager.ShowCalendarPopup(GetDateFromForReport(), "From date");
                    if (dateFrom == null) return;
                    var dateTill = param.viewManager.ShowCalendarPopup(GetDateTillForReport(dateFrom.Value), "Till date", dateFrom.Value);
                    if (dateTill == null) return;

                    try
                    {
                        var state = EfstaAtService.GetEfrState(false);
                        // The report is requested with the RN of the EFR state read just before.
                        var report = EfstaAtService.GetSAFTReport(dateFrom.Value, dateTill.Value, state.RN);

                        // The helper window is closed in finally, whether the file was saved,
                        // skipped or failed to write.
                        var openWindow = OpenFileDialogWindow();
                        try
                        {
                            var saveFileDialog = new SaveFileDialog
                            {
                                Filter = "ZIP-file (*.zip)|*.zip"
                            };
                            if (saveFileDialog.ShowDialog() == true)
                            {
                                using (var stream = saveFileDialog.OpenFile())
                                {
                                    if (stream != null)
                                    {
                                        stream.Write(report, 0, report.Length);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            openWindow.Close();
                        }
                    }
                    catch (WebException e)
                    {
                        // Web errors are only shown to the user; any other error is also written
                        // to the log in full.
                        param.viewManager.ShowErrorPopup(e.Message);
                    }
                    catch (System.Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                        param.viewManager.ShowErrorPopup(e.Message);
                    }
                }));
            }
        }

        private static System.DateTime GetDateFromForReport()
        {
            // Midnight on the first day of the previous month, by the local clock.
            var previousMonth = System.DateTime.Now.AddMonths(-1);
            var result = new System.DateTime(previousMonth.Year, previousMonth.Month, 1);
            return result;
        }
        private static System.DateTime GetDateTillForReport(System.DateTime dateFrom)
        {
            // If at most one day has passed since the start, the range ends at the last second of
            // the start day; otherwise it ends one second before the same time a month later, so a
            // start at midnight on the 1st ends at that month's last second.
            if(!(System.DateTime.Now.Subtract(dateFrom).TotalDays > 1.0))
            {
                return dateFrom.AddDays(1.0).AddSeconds(-1.0);
            }
            return dateFrom.AddMonths(1).AddSeconds(-1.0);
        }

        private static Window OpenFileDialogWindow()
        {
            // A zero-sized, borderless, topmost window centred on the screen, shown while the save
            // dialog is open; the caller must close it.
            var window = new Window
            {
                Width = 0,
                Height = 0,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            window.Activate();
            window.Topmost = true;
            window.Focus();
            window.Show();
            return window;
        }

        #endregion SAFT
    }
}

/*
 * Connects the host's cash register interface to a fiscal service. Most operations follow the same
 * path: Factory builds a transaction, EfstaAtService registers it, the result is passed to
 * CheckError, local data storage and the per-session cash totals are updated, a receipt is
 * printed, and register data is read back from storage. The shared `state` field is changed only
 * by Start, Stop and Setup. DoOpenSession, the X and Z reports and DoCheque call CheckState, so
 * they need Start to have completed. DoCheque also needs an open cafe session that is no older
 * than one day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.LocalStorage;
using Brarovo.Front.Api.EfstaAt.Resources;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaAt.CashRegister
{
    public sealed class EfstaAtCashRegister : ICashRegister
    {
        /// <summary>
        /// Limit used by CheckDayShiftTimeout. Once an open cafe session is older than this,
        /// cheques are refused until a Z report closes it.
        /// </summary>
        private static readonly TimeSpan MaxCafeSessionDuration = TimeSpan.FromDays(1);
        /// <summary>
        /// Static field set once when the type is initialized. DoBillCheque reads this copy, while
        /// the other methods read PluginContext.Operations each time.
        /// </summary>
        private static IOperationService Operations = PluginContext.Operations;

        /// <summary>
        /// Replaced by Setup. DoZReport and SessionNumber read `DeviceId.Value`, so they require
        /// the settings to carry a device id.
        /// </summary>
        private CashRegisterSettings settings;
        /// <summary>
        /// Disposed by Unsubscribe during Start and Stop. The null-conditional call there lets this
        /// field be null.
        /// </summary>
        private readonly IDisposable resources;

        #region public methods

        #region ICashRegister impl
        /// <summary>
        /// Registers a session-opened transaction for the cashier. It then reports totals through
        /// GetCashRegisterData, which picks up the newly opened session if the host already shows
        /// it.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();

            CheckState();

            EfstaAtService.CheckError(EfstaAtService
                .Register(Factory.CreateCafeSessionOpenedTransaction(cashier)).TraC.Result);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Passes the sum unchanged, so a pay-in adds cash in DoPayInOut.
        /// </summary>
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            return DoPayInOut(task.Sum);
        }

        /// <summary>
        /// Negates the sum, so a pay-out of 50 reaches DoPayInOut as -50 and lowers the session's
        /// stored cash by 50.
        /// </summary>
        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            return DoPayInOut(-task.Sum);
        }

        /// <summary>
        /// The markup is fetched before the fiscal registration. A failure in either step is logged
        /// and rethrown, so nothing is printed.
        /// </summary>
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();

            CheckState();

            ICashRegisterInfo cashRegisterInfo = PluginContext.Operations.GetCashRegisterInfoById(DeviceId);

            Document markup;
            try
            {
                markup = PluginContext.Operations.GetReportMarkupById("X_REPORT", cashRegisterInfo);
                // This call shares the try block with the markup lookup, so its exceptions are
                // also logged under the markup message before being rethrown.
                EfstaAtService.CheckError(EfstaAtService.Register(Factory.PrintCustomDocumentTransaction(cashier)).TraC.Result);
            }
            catch (Exception ex)
            {
                Log.Error("Cannot get X-report markup.", ex);
                throw;
            }

            PrintDocument(PluginContext.Operations.GetReportPrinter(), markup, cashier);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Closes the fiscal day for either the session passed in or, when that is null, the
        /// session currently open on this register.
        /// </summary>
        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();

            CheckState();

            ICafeSession reportedCafeSession;
            ICashRegisterInfo cashRegisterInfo;

            if (cafeSession == null)
            {
                cashRegisterInfo = PluginContext.Operations.GetCashRegisterInfoById(settings.DeviceId.Value);
                // With no session passed in and none open, the Z report is refused before anything
                // is registered.
                reportedCafeSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegisterInfo)
                                      ?? throw new DeviceException(EfstaAtResources.CafeSessionIsClosedError);
            }
            else
            {
                reportedCafeSession = cafeSession;
                cashRegisterInfo = cafeSession.CashRegister;
            }

            // Markup is fetched before the close transaction is registered. If the markup is
            // unavailable, the session stays open on the fiscal side.
            Document markup;
            try
            {
                markup = PluginContext.Operations.GetReportMarkupById("Z_REPORT", cashRegisterInfo);
            }
            catch (Exception ex)
            {
                Log.Error("Cannot get Z-report markup.", ex);
                throw;
            }

            EfstaAtService.CheckError(EfstaAtService.Register(Factory.CreateCafeSessionClosedTransaction()).TraC.Result);
            // Records the audit only after CheckError has accepted the close. The audit carries
            // the closed session's number and its opening time.
            EfstaAtService.RegisterAudit(AuditEvent.CafeSessionClosed, cashier, reportedCafeSession.Number, reportedCafeSession.OpenTime.ToCustomString());

            PrintDocument(PluginContext.Operations.GetReportPrinter(), markup, cashier);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Set once by the constructor and used for register lookups in the X report,
        /// CheckDayShiftTimeout and the POS info log.
        /// </summary>
        public Guid DeviceId { get; }

        public string DeviceName => EfstaAtResources.CashRegisterName;

        /// <summary>
        /// Removal only stops the device, which also records a stop audit.
        /// </summary>
        public void RemoveDevice()
        {
            LogMethodInfo();

            Stop();
        }

        #endregion

        #region custom methods

        /// <summary>
        /// Read from the application settings and used by GetCredentials to authenticate through
        /// the host.
        /// </summary>
        internal static string PluginPin => Properties.Settings.Default.PluginPin;

        private static ICredentials GetCredentials(IOperationService os)
        {
            return os.AuthenticateByPin(PluginPin);
        }

        /// <summary>
        /// A failed print does not throw. It is recorded as a printer-unavailable audit event and
        /// the caller carries on.
        /// </summary>
        internal static void PrintDocument(IPrinterQueueRef printer, Document document, IUser cashier)
        {
            if (!PluginContext.Operations.Print(printer, document, false))
            {
                EfstaAtService.RegisterAudit(AuditEvent.PrinterUnavailable, cashier);
            }
        }
        
        /// <summary>
        /// Queries the host on every read. It returns null when the register has no open cafe
        /// session, and GetCashRegisterData relies on that null.
        /// </summary>
        private int? SessionNumber
        {
            get
            {
                var cashRegisterInfo = PluginContext.Operations.GetCashRegisterInfoById(settings.DeviceId.Value);
                return PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegisterInfo)?.Number;
            }
        }

        /// <summary>
        /// Starts as Stopped, so every operation guarded by CheckState fails until Start succeeds.
        /// </summary>
        private Data.Device.State state = Data.Device.State.Stopped;

        /// <summary>
        /// The constructor does not start the device. It pushes the fiscal service host and port to
        /// ConfigService and stores the settings.
        /// </summary>
        public EfstaAtCashRegister(Guid deviceId, CashRegisterSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            DeviceId = deviceId;
            ConfigService.UpdateEfrAddress(settings.GetHost(), settings.GetPort(), "cash register settings");

            this.settings = settings;

            Log.Info("Current settings:" + settings.DumpToString());
        }

        /// <summary>
        /// Guard used by operations that need a successful Start. Starting and Stopped are both
        /// rejected.
        /// </summary>
        private void CheckState()
        {
            if (state != Data.Device.State.Running)
            {
                throw new DeviceException(EfstaAtResources.DeviceNotInitedError);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the caller, so a call from DoXReport logs
        /// "EfstaAtCashRegister.DoXReport".
        /// </summary>
        private static void LogMethodInfo([CallerMemberName] string methodName = null)
        {
            Log.Info($"{nameof(EfstaAtCashRegister)}.{methodName}");
        }
        #endregion
        
        /// <summary>
        /// Picks the bill printer for the order's first section; a null order passes a null
        /// section. When no printer is found, nothing is printed and no audit is written. The
        /// current host user stands in as the cashier.
        /// </summary>
        private static void PrintLastTransaction(IOperationService operations, IOrder order, Document document)
	    {
		    var printerForBill = operations.TryGetBillPrinter(order?.GetFirstSectionOrDefault(), true); 
		    var cashier = operations.GetCurrentUser();
		    
		    if (printerForBill != null)
		    {
			    PrintDocument(printerForBill, document, cashier);
		    }
	    }

        #endregion

        /// <summary>
        /// Registers the movement, prints a receipt with no extra text, and adds the signed sum to
        /// the session's cash while adding zero to total income.
        /// </summary>
        private CashRegisterResult DoPayInOut(decimal sum)
        {
            LogMethodInfo();

            EfstaAtService.CheckError(EfstaAtService.Register(Factory.CreatePaymentTransaction(sum)).TraC.Result);
            
            var receiptMarkup = PrintDocumentGenerator.GetDocument(null);
            PrintLastTransaction(PluginContext.Operations, null, receiptMarkup);
            UpdateDBRegisterData(sum, 0);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Exceptions are never propagated, so Start and Stop go on to their audit and state
        /// change. A RemotingException is swallowed silently and any other exception is logged.
        /// </summary>
        private void Unsubscribe()
        {
            try
            {
                resources?.Dispose();
            }
            catch (RemotingException)
            {
                // Unsubscribe is not supported.
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Unexpected exception.", ex);
            }
        }

        /// <summary>
        /// Registers a bill before payment. For a refund, the completion produced by the factory is
        /// voided instead of the transaction being registered.
        /// </summary>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            LogMethodInfo();

            Transaction transaction;
            RootTransactionCompletion registerResult; 
            try
            {
                TransactionCompletion transactionCompletion;

                transaction = Factory.CreateOrderBill(billTask, out transactionCompletion);
                registerResult = billTask.IsRefund ? EfstaAtService.RegisterVoid(transactionCompletion) : EfstaAtService.Register(transaction);
                EfstaAtService.CheckError(registerResult.TraC.Result);
            }
            catch (Exception e)
            {
                // Any factory, registration or CheckError failure is rethrown as
                // OperationCanceledException carrying only the message.
                throw new OperationCanceledException(e.Message);
            }

            // The serialized transaction and result are kept for CreateInvoiceTransaction, which
            // later links the payment to this bill's fiscal number.
            var transactionInfo = JsonHelper.SerializeToJson(new TransactionInfo(transaction, registerResult));

            // GetOrderById is used here, and `order.Id` is dereferenced when storing or deleting
            // the bill record.
            var order = Operations.GetOrderById(billTask.OrderId);
            var receiptMarkup = PrintDocumentGenerator.GetDocument(null);
            PrintLastTransaction(Operations, order, receiptMarkup);

            if (!billTask.IsRefund)
            {
                EfstaAtPlugin.DataStorage.CreateOrUpdateBillTransaction(order.Id, transactionInfo);
            }
            else
            {
                // A refunded bill's stored record is removed, so a later payment for the order
                // carries no bill reference.
                EfstaAtPlugin.DataStorage.DeleteBillTransaction(order.Id);
            }

            return GetCashRegisterData();
        }

        /// <summary>
        /// Sale path: build, register, check and store the transaction. Refund path: find the
        /// stored sale and register its reversal. Both paths then print and update the session
        /// totals.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context)
        {
            LogMethodInfo();

            CheckState();
            // Requires an open session that is not too old before anything is sent to the fiscal
            // service.
            CheckDayShiftTimeout();

            (Transaction transaction, RootTransactionCompletion registerResult) operation;
            
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            var isPrePayment = IsPrePayment(chequeTask);
            // Defaults to the task's order. DoRefund replaces it with the order whose stored
            // payment was actually found.
            var refundedOrderId = chequeTask.OrderId;

            if (!chequeTask.IsRefund)
            {
                CashRegisterResult newCashRegisterResult = null;
                var transaction = Factory.CreateOrderTransaction(chequeTask, order, isPrePayment);
                operation = CreateInvoiceTransaction(chequeTask, transaction, ref newCashRegisterResult);
                // A result returned through the ref parameter ends the cheque here, skipping the
                // error check, storage, printing and total updates.
                if (newCashRegisterResult != null) return newCashRegisterResult;
            }
            else
            {
                operation = DoRefund(chequeTask, viewManager, out refundedOrderId);
            }

            // Checked before any storage change, so a rejected registration leaves stored
            // transactions and totals untouched.
            EfstaAtService.CheckError(operation.registerResult.TraC.Result);

            if (!chequeTask.IsRefund)
            {
                var transactionInfo =
                    JsonHelper.SerializeToJson(new TransactionInfo(operation.transaction, operation.registerResult));

                // Stored so a later refund of this order can find the original transaction in
                // DoRefund.
                EfstaAtPlugin.DataStorage.UpdatePaymentTransaction(chequeTask.OrderId, transactionInfo, isPrePayment);
            }
            else
            {
                // Removes the entry found by DoRefund, which may belong to a past-shift order or
                // the storned order rather than the task's order.
                EfstaAtPlugin.DataStorage.RemovePaymentTransaction(refundedOrderId);
            }

            var receiptMarkup = PrintDocumentGenerator.GetDocument(chequeTask.TextAfterCheque.Markup);
            PrintLastTransaction(PluginContext.Operations, order, receiptMarkup);
            UpdateDBRegisterData(chequeTask);

            // Adds the fiscal numbers and signature from this registration to the usual totals.
            return GetCashRegisterData(operation.registerResult.TraC, operation.transaction);
        }

        private static bool IsPrePayment(ChequeTask chequeTask)
        {
            // Any prepayment id makes the cheque a prepayment. The flag is passed both to the
            // factory and to the storage update.
            return chequeTask.PrepaymentIds.Count != 0;
        }

        /// <summary>
        /// Compares local time with the session's open time. A session opened 25 hours ago exceeds
        /// the one-day limit and the error is formatted with 24 hours.
        /// </summary>
        private void CheckDayShiftTimeout()
        {
            var info = PluginContext.Operations.GetCashRegisterInfoById(DeviceId);
            var session = PluginContext.Operations.TryGetCafeSessionByCashRegister(info);
            if (session == null)
            {
                throw new DeviceException(EfstaAtResources.CafeSessionIsClosedError);
            }

            if (DateTime.Now - session.OpenTime > MaxCafeSessionDuration)
            {
                throw new DeviceException(EfstaAtResources.TooLongCafeSessionErrorFormat, MaxCafeSessionDuration.TotalHours);
            }
        }

        /// <summary>
        /// Returns the unchecked registration result; DoCheque calls CheckError afterwards.
        /// </summary>
        private (Transaction transaction, RootTransactionCompletion registerResult) CreateInvoiceTransaction(ChequeTask chequeTask, Transaction transaction, ref CashRegisterResult registerResult)
        {

            Log.Info($"Start of payment for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");

            var transactionInfo = EfstaAtPlugin.DataStorage.TryGetBillTransaction(chequeTask.OrderId)?.TransactionInfo;
            // When DoBillCheque stored a bill for this order, its fiscal number becomes the
            // receipt's reference number. GetCashRegisterData later parses that reference into the
            // bill number.
            if (!string.IsNullOrEmpty(transactionInfo))
            {
                var previousTransactionInfo = JsonConvert.DeserializeObject<TransactionInfo>(transactionInfo);
                transaction.SimpleReceipt.RefFiscalNumber = previousTransactionInfo?.FiscalNumber;
            }

            var registerTransaction = EfstaAtService.Register(transaction);

            return (transaction, registerTransaction);
        }

        /// <summary>
        /// Locates the original payment in stages. First it uses the task's order id. If the order
        /// is not found, it uses the id stored in custom data under "PastOrderId_" plus the task
        /// id. If the order exists but has no stored payment, it tries the order it storned. It
        /// throws when all of these fail.
        /// </summary>
        private (Transaction transaction, RootTransactionCompletion registerResult) DoRefund(ChequeTask chequeTask, IViewManager viewManager, out Guid refundedOrderId)
        {

            Log.Info($"Start of payment return for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");

            var orderId = chequeTask.OrderId;
            var order = PluginContext.Operations.TryGetOrderById(orderId);

            if (order == null)
            {
                var pastOrderId = PluginContext.Operations.TryGetCustomData($"PastOrderId_{chequeTask.Id}");
                if (!String.IsNullOrEmpty(pastOrderId))
                {
                    Log.Info($"Order from closed shift #{pastOrderId}.");
                    // A stored value that is not a valid GUID throws FormatException here.
                    orderId = new Guid(pastOrderId); 
                }
            }
            
            var transactionItem = EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(orderId);

            if (transactionItem == null && order != null)
            {
                if (order.StornedOrderId.HasValue)
                {
                    transactionItem = EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.StornedOrderId.Value);
                }
            }

            if (transactionItem == null)
            {
                Log.Error($"There is no stored transaction to return payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                throw new DeviceException($"There is no stored transaction to return payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
            }

            string comment = null;
            if (viewManager != null)
            {
                // Re-prompts for a reason while the yes/no popup returns true. A blank entry
                // followed by a false answer leaves the comment blank, and the refund is then
                // cancelled.
                do
                {
                    comment = viewManager.ShowKeyboard(string.Format(EfstaAtResources.InputPaymentReturnReasonTitleFormat, chequeTask.OrderNumber));
                    if (!string.IsNullOrWhiteSpace(comment))
                    {
                        break;
                    }

                } while (viewManager.ShowYesNoPopup(
                    EfstaAtResources.WarningTitle,
                    EfstaAtResources.InputPaymentReturnReasonCancellationConfirmation));

                if (string.IsNullOrWhiteSpace(comment))
                {
                    Log.Warn($"Payment return canceled for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                    throw new DeviceException(EfstaAtResources.PaymentReturnCanceled, chequeTask.OrderNumber);
                }
            }
            else
            {
                Log.Warn($"Payment return reason is not specified for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
            }

            refundedOrderId = transactionItem.OrderId;
            var oldTransactionInfo =
                JsonHelper.DeserializeFromJson<TransactionInfo>(transactionItem.TransactionInfo);

            // The refund is built from the deserialized original transaction plus the reason
            // entered above.
            var refundTransaction = Factory.CreateRefundBill(chequeTask, oldTransactionInfo, comment);
            var registerTransaction = EfstaAtService.Register(refundTransaction);

            return (refundTransaction, registerTransaction);
        }

        /// <summary>
        /// With an open session, returns that session's stored cash, total income and number. With
        /// none, it reads the last stored state and reports the next session number with zero
        /// income; for example, last stored session 7 gives 8.
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            LogMethodInfo();
            // SessionNumber is re-queried on each of its reads in this method.
            var useLastEntry = SessionNumber == null;
            var registerState = useLastEntry ? EfstaAtPlugin.DataStorage.GetLastCashRegisterState() : EfstaAtPlugin.DataStorage.GetCashRegisterState(SessionNumber.Value);
            
            var session = useLastEntry ? registerState.Session + 1 : SessionNumber;
            var cashSum = registerState?.Cash;
            var cashTotalIncomeSum = useLastEntry ? 0 : registerState?.TotalIncome;

            return new CashRegisterResult(cashSum, cashTotalIncomeSum, session);
        }

        /// <summary>
        /// Extends the basic totals with numbers taken from the fiscal response and from the
        /// receipt's reference number.
        /// </summary>
        private CashRegisterResult GetCashRegisterData(TransactionCompletion transactionCompletion, Transaction transaction)
        {
            var cashRegisterResult = GetCashRegisterData();

            // Takes the part after the last dash of the tag labelled "ATCUD:". For a value "A-123"
            // the result is "123", which becomes the document number.
            var atcud =
                    transactionCompletion
                    ?.FiscalData
                    ?.FiscalTag
                    ?.Where(x => x.Label.Equals("ATCUD:"))
                    ?.FirstOrDefault()
                    ?.Value
                    ?.Split('-')
                    ?.LastOrDefault();

            // Takes the part after the last slash of the reference fiscal number. For "R 1/45" the
            // bill number becomes 45.
            var simpleReceipt =
                transaction
                ?.SimpleReceipt
                ?.RefFiscalNumber
                ?.Split('/')
                ?.LastOrDefault();

            // A missing or non-numeric part parses to 0, so a sale with no bill reference reports
            // bill number 0.
            int.TryParse(simpleReceipt, out int simpleReceiptResult);
            int.TryParse(atcud,out int atcudResult);

            cashRegisterResult.DocumentNumber = atcudResult;
            cashRegisterResult.SaleNumber = transactionCompletion.SequenceNumber;
            cashRegisterResult.BillNumber = simpleReceiptResult;
            cashRegisterResult.DocumentSign = transactionCompletion.FiscalData.Signature;

            Log.Info(JsonConvert.SerializeObject(cashRegisterResult, Formatting.Indented));

            return cashRegisterResult;
        }

        /// <summary>
        /// Derives how much cash stays in the drawer. Example: ResultSum 80, card 30, cash 100
        /// gives change 100 - (80 - 30) = 50 and deltaCash 50. A refund applies -1 to both
        /// deltaCash and ResultSum.
        /// </summary>
        private CashRegisterState UpdateDBRegisterData(ChequeTask chequeTask)
        {
            var sign = chequeTask.IsRefund ? -1 : 1;

            var tipsInfo = string.Empty;
            if (!chequeTask.IsRefund)
            {
                var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
                // Tip totals are only logged; they do not change the stored cash or income.
                var donationPayment = order.Donations.Sum(d => d.Sum);
                var cardDonationPayment = order.Donations.Where(d => d.Type.Kind == Data.Payments.PaymentTypeKind.Card).Sum(d => d.Sum);
                var cashDonationPayment = donationPayment - cardDonationPayment;

                tipsInfo = $"Tips: {donationPayment} ({cashDonationPayment}, {cardDonationPayment}";
            }

            var chequeCash = chequeTask.CashPayment;
            var chequeCard = chequeTask.CardPayments.Sum(p => p.Sum);
            var change = chequeCash - (chequeTask.ResultSum - chequeCard);
            // The cash delta is floored at zero, so overpaid change never lowers the stored cash.
            var deltaCash = Math.Max(0, chequeTask.CashPayment - change);

            Log.Info($"DB update:" +
                $"\nResult sum : {chequeTask.ResultSum}" +
                $"\nCash: {chequeCash}" +
                $"\nCard: {chequeCard}" +
                $"\nDiff: {change}" +
                $"\n{tipsInfo})");

            return UpdateDBRegisterData(sign * deltaCash, sign * chequeTask.ResultSum);
        }

        /// <summary>
        /// With no open session, nothing is stored and an empty state is returned.
        /// </summary>
        private CashRegisterState UpdateDBRegisterData(decimal deltaCash, decimal deltaTotal)
        {
            if (SessionNumber == null)
            {
                return new CashRegisterState();
            }
            // Adds the deltas to the stored state for the current session number.
            return EfstaAtPlugin.DataStorage.CreateOrUpdateCashRegisterState(SessionNumber.Value, deltaCash, deltaTotal);
        }

        /// <summary>
        /// Fixed capabilities that do not depend on settings or state. All font widths are 48.
        /// </summary>
        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            LogMethodInfo();

            return new CashRegisterDriverParameters
            {
                CanPrintText = false,
                CanPrintBarcode = true,
                CanPrintLogo = false,
                CanPrintQRCode = false,
                CanUseFontSizes = false,
                Font0Width = 48,
                Font1Width = 48,
                Font2Width = 48,
                IsCancellationSupported = false,
                ZeroCashOnClose = true,
                IsBillTaskSupported = true,
                PrintNonFiscalPrepayCheque = true
            };
        }

        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            LogMethodInfo();

            // Always returns a default status, whatever the task asks.
            return new CashRegisterStatus();
        }

        /// <summary>
        /// Maps each known state to its resource text. Any other state gets an empty comment.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            LogMethodInfo();

            string statusComment;
            switch (state)
            {
                case Data.Device.State.Starting:
                    statusComment = EfstaAtResources.StatusStarting;
                    break;
                case Data.Device.State.Running:
                    statusComment = EfstaAtResources.StatusRunning;
                    break;
                case Data.Device.State.Stopped:
                    statusComment = EfstaAtResources.StatusStopped;
                    break;
                default:
                    statusComment = string.Empty;
                    break;
            }

            return new DeviceInfo
            {
                State = state,
                Comment = statusComment,
                Settings = settings
            };
        }

        public QueryInfoResult GetQueryInfo()
        {
            LogMethodInfo();

            // Reports an empty command list together with false.
            return new QueryInfoResult(new List<SupportedCommand>(), false);
        }

        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier)
        {
            throw new NotImplementedException();
        }

        public bool IsDrawerOpened()
        {
            throw new NotImplementedException();
        }

        public DirectIoResult DirectIo(DirectIoTask task, IUser cashier)
        {
            throw new NotImplementedException();
        }

        internal CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task)
        {
            throw new NotImplementedException();
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            throw new NotImplementedException();
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Opens the drawer by sending a document whose markup is a single "pulse" element to the
        /// receipt printer. The print result is not checked, and the action is skipped when no
        /// printer is found.
        /// </summary>
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();

            var printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);
            if (printer != null)
            {
                var document = new Document
                {
                    Markup = new XElement("pulse")
                };

                PluginContext.Operations.Print(printer, document, false);
                PluginContext.Log.InfoFormat(cashier.Name + " open drawer.");
            }
        }

        /// <summary>
        /// Always stops first, which records a stop audit even if the device was not running. A
        /// settings object of another DeviceSettings type fails the cast with InvalidCastException.
        /// </summary>
        public void Setup(DeviceSettings newSettings)
        {
            if (newSettings == null)
            {
                throw new ArgumentNullException(nameof(newSettings));
            }

            LogMethodInfo();

            Stop();

            this.settings = (CashRegisterSettings)newSettings;
            ConfigService.UpdateEfrAddress(settings.GetHost(), settings.GetPort(), "cash register settings");

            Log.Info("New settings:" + settings.DumpToString());

            // Without Autorun, the device stays Stopped after new settings are applied.
            if (newSettings.Autorun)
            {
                Start();
            }
        }

        /// <summary>
        /// State is Starting only while the POS info is logged and Unsubscribe runs. If either
        /// throws, Stop resets the state to Stopped and the exception is rethrown.
        /// </summary>
        public void Start()
        {
            LogMethodInfo();

            state = Data.Device.State.Starting;

            try
            {
                Log.Info("PosInfo:" + GetPosInfoStr(DeviceId));
                Unsubscribe();
            }
            catch (Exception)
            {
                Stop();
                throw;
            }

            // Audited before Running is set. If the audit call throws, the state stays Starting.
            EfstaAtService.RegisterAudit(AuditEvent.CashRegisterStarted);

            state = Data.Device.State.Running;
        }

        /// <summary>
        /// Builds a framed block of restaurant, register and terminal details for the log. Address
        /// details and register info are null-tolerant, while the terminal is dereferenced
        /// directly.
        /// </summary>
        private static string GetPosInfoStr(Guid deviceId)
        {
            var terminal = RestaurantHelpers.CurrentTerminal;
            var cashRegister = PluginContext.Operations.TryGetCashRegisterInfoById(deviceId);
            return
                $"{Environment.NewLine}" +
                $"************************************************************" +
                $"{Environment.NewLine}" +
                $"CompanyName          {RestaurantHelpers.GetCompanyName()}" +
                $"{Environment.NewLine}" +
                $"Country              {RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.Country}" +
                $"{Environment.NewLine}" +
                $"TaxId                {RestaurantHelpers.CurrentRestaurant.TaxId}" +
                $"{Environment.NewLine}" +
                $"Code_NAF/APE         {RestaurantHelpers.CurrentRestaurant.AccountingReasonCode}" +
                $"{Environment.NewLine}" +
                $"TL                   {RestaurantHelpers.TransactionLocation}" +
                $"{Environment.NewLine}" +
                $"Address              {RestaurantHelpers.CurrentRestaurant.LegalAddress}" +
                $"{Environment.NewLine}" +
                $"Postcode             {RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.ZipCode}" +
                $"{Environment.NewLine}" +
                $"City                 {RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.City}" +
                $"{Environment.NewLine}" +
                $"Number_SIRET         {RestaurantHelpers.CurrentRestaurant.RegistrationNumber}" +
                $"{Environment.NewLine}" +
                $"TT                   {RestaurantHelpers.TransactionTerminal}" +
                $"{Environment.NewLine}" +
                $"Version              {ConfigService.Config.LastAppVersion}" +
                $"{Environment.NewLine}" +
                $"CashRegisterId       {deviceId}" +
                $"{Environment.NewLine}" +
                $"CashRegisterName     {cashRegister?.Name}" +
                $"{Environment.NewLine}" +
                $"CashRegisterNumber   {cashRegister?.Number}" +
                $"{Environment.NewLine}" +
                $"TerminalId           {terminal.Id}" +
                $"{Environment.NewLine}" +
                $"DepartmentCode       {RestaurantHelpers.CurrentRestaurant.DepartmentCode}" +
                $"{Environment.NewLine}" +
                $"TerminalName         {terminal.Name}" +
                $"{Environment.NewLine}" +
                $"************************************************************";
        }

        /// <summary>
        /// Sets Stopped unconditionally and writes a stop audit on every call, including repeated
        /// calls.
        /// </summary>
        public void Stop()
        {
            LogMethodInfo();

            Unsubscribe();

            EfstaAtService.RegisterAudit(AuditEvent.CashRegisterStopped);

            state = Data.Device.State.Stopped;
        }
    }
}

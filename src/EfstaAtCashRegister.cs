/*
 * Implements ICashRegister by turning cheque, bill, refund, pay-in/out and session open/close
 * tasks into transactions registered through EfstaAtService, checking each result with CheckError
 * and then printing a document. Start, Stop and Setup drive the state field from Stopped through
 * Starting to Running, and DoCheque, the reports and DoOpenSession call CheckState first so they
 * only run while Running. Transaction JSON is kept in EfstaAtPlugin.DataStorage by order id:
 * DoBillCheque stores bill transactions whose fiscal number a later payment references, and
 * DoCheque stores payment transactions that refunds read back and DoCheque then removes. The host
 * and port from the settings are pushed into ConfigService whenever settings are set.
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
using Brarovo.Front.Api.Data.Organization;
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

namespace Brarovo.Front.Api.EfstaAt
{
    public sealed class EfstaAtCashRegister : ICashRegister
    {
        /// <summary>
        /// CheckDayShiftTimeout rejects cheques once the open cafe session is older than this, and
        /// reports the limit as TotalHours, that is 24.
        /// </summary>
        private static readonly TimeSpan MaxCafeSessionDuration = TimeSpan.FromDays(1);

        /// <summary>
        /// Not readonly because Setup replaces it; GetDeviceInfo returns whichever instance is
        /// current.
        /// </summary>
        private CashRegisterSettings settings;

        /// <summary>
        /// Starts as Stopped and stays there after construction until Start runs; GetDeviceInfo
        /// reports it and CheckState requires Running.
        /// </summary>
        private State state = State.Stopped;

        /// <summary>
        /// Unsubscribe disposes this on Start and Stop; the null-conditional call makes that a
        /// no-op while it is unset.
        /// </summary>
        private readonly IDisposable resources;

        /// <summary>
        /// Read from the application settings on each access; GetCredentials authenticates with it.
        /// </summary>
        internal static string PluginPin => Properties.Settings.Default.PluginPin;

        public Guid DeviceId { get; }

        public string DeviceName => EfstaAtResources.CashRegisterName;

        /// <summary>
        /// Pushes the address into ConfigService and stores the settings but does not start the
        /// device, so fiscal calls fail CheckState until Start is called.
        /// </summary>
        public EfstaAtCashRegister(Guid deviceId, CashRegisterSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            DeviceId = deviceId;

            // The same call is repeated in Setup, so the configured address follows whichever
            // settings object is current.
            ConfigService.UpdateEfrAddress(settings.GetHost(), settings.GetPort(), "cash register settings");

            this.settings = settings;

            Log.Info("Current settings:" + settings.DumpToString());
        }

        private static ICredentials GetCredentials(IOperationService os)
        {
            return os.AuthenticateByPin(PluginPin);
        }

        /// <summary>
        /// CallerMemberName fills the name, so a bare LogMethodInfo() inside DoCheque logs
        /// "EfstaAtCashRegister.DoCheque".
        /// </summary>
        private static void LogMethodInfo([CallerMemberName] string methodName = null)
        {
            Log.Info($"{nameof(EfstaAtCashRegister)}.{methodName}");
        }

        public DeviceInfo GetDeviceInfo()
        {
            LogMethodInfo();
            string statusComment;
            // Maps each known state to its localized status text; any other value gets an empty
            // comment rather than an exception.
            switch (state)
            {
                case State.Starting:
                    statusComment = EfstaAtResources.StatusStarting;
                    break;
                case State.Running:
                    statusComment = EfstaAtResources.StatusRunning;
                    break;
                case State.Stopped:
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
                Settings = settings,
            };
        }

        /// <summary>
        /// State is Starting while the POS info is logged and resources are released; the start
        /// audit and the Running state are only reached if both succeed.
        /// </summary>
        public void Start()
        {
            LogMethodInfo();
            state = State.Starting;

            try
            {
                Log.Info("PosInfo:" + GetPosInfoStr(DeviceId));

                Unsubscribe();
            }
            catch (Exception)
            {
                // Any failure rolls back through Stop, which sets Stopped and records a stop
                // audit, and the original exception is then rethrown.
                Stop();
                throw;
            }

            EfstaAtService.RegisterAudit(AuditEvent.CashRegisterStarted);

            state = State.Running;
        }

        /// <summary>
        /// Builds a framed, column-aligned dump of company, address, tax, version, cash register
        /// and terminal details for the log; missing address details or cash register info print as
        /// empty through the null-conditional accesses.
        /// </summary>
        private static string GetPosInfoStr(Guid deviceId)
        {
            var terminal = RestaurantHelpers.CurrentTerminal;
            var cashRegisterInfo = PluginContext.Operations.TryGetCashRegisterInfoById(deviceId);
            return $@"{Environment.NewLine}************************************************************{Environment.NewLine}" +
                   $@"CompanyName          {RestaurantHelpers.GetCompanyName()}{Environment.NewLine}" +
                   $@"Country              {RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.Country}{Environment.NewLine}" +
                   $@"TaxId                {RestaurantHelpers.CurrentRestaurant.TaxId}{Environment.NewLine}" +
                   $@"Code_NAF/APE         {RestaurantHelpers.CurrentRestaurant.AccountingReasonCode}{Environment.NewLine}" +
                   $@"TL                   {RestaurantHelpers.TransactionLocation}{Environment.NewLine}" +
                   $@"Address              {RestaurantHelpers.CurrentRestaurant.LegalAddress}{Environment.NewLine}" +
                   $@"Postcode             {RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.ZipCode}{Environment.NewLine}" +
                   $@"City                 {RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.City}{Environment.NewLine}" +
                   $@"Number_SIRET         {RestaurantHelpers.CurrentRestaurant.RegistrationNumber}{Environment.NewLine}" +
                   $@"TT                   {RestaurantHelpers.TransactionTerminal}{Environment.NewLine}" +
                   $@"Version              {ConfigService.Config.LastAppVersion}{Environment.NewLine}" +
                   $@"CashRegisterId       {deviceId}" + Environment.NewLine +
                   $@"CashRegisterName     {cashRegisterInfo?.Name}" + Environment.NewLine +
                   $@"CashRegisterNumber   {cashRegisterInfo?.Number}" + Environment.NewLine +
                   $@"TerminalId           {terminal.Id}" + Environment.NewLine +
                   $@"DepartmentCode       {RestaurantHelpers.CurrentRestaurant.DepartmentCode}" + Environment.NewLine +
                   $@"TerminalName         {terminal.Name}" + Environment.NewLine +
                   $@"************************************************************";
        }

        /// <summary>
        /// Can be called in any state; every call records a stop audit, even when the device was
        /// already stopped.
        /// </summary>
        public void Stop()
        {
            LogMethodInfo();
            Unsubscribe();
            EfstaAtService.RegisterAudit(AuditEvent.CashRegisterStopped);
            state = State.Stopped;
        }

        /// <summary>
        /// Stops first so no operation runs against half-applied settings, then applies the new
        /// settings and restarts only when Autorun is set; otherwise the device stays Stopped.
        /// </summary>
        public void Setup(DeviceSettings newSettings)
        {
            if (newSettings == null) throw new ArgumentNullException(nameof(newSettings));

            LogMethodInfo();
            Stop();

            // A direct cast, so settings of any other DeviceSettings type raise
            // InvalidCastException after the device has already been stopped.
            settings = (CashRegisterSettings)newSettings;

            ConfigService.UpdateEfrAddress(settings.GetHost(), settings.GetPort(), "cash register settings");

            Log.Info("New settings:" + settings.DumpToString());

            if (newSettings.Autorun) Start();
        }

        public void RemoveDevice()
        {
            LogMethodInfo();
            Stop();
        }

        /// <summary>
        /// Guard used by DoCheque, DoZReport, DoXReport and DoOpenSession; Starting counts as not
        /// ready.
        /// </summary>
        private void CheckState()
        {
            if (state != State.Running)
            {
                throw new DeviceException(EfstaAtResources.DeviceNotInitedError);
            }
        }

        /// <summary>
        /// Looks up the open session for this device and throws when none is open. Example: a
        /// session opened 25 hours ago by the local clock gives 25h &gt; 24h, so the cheque is
        /// refused with the 24-hour limit in the message.
        /// </summary>
        private void CheckDayShiftTimeout()
        {
            var cashRegisterInfo = PluginContext.Operations.GetCashRegisterInfoById(DeviceId);
            var cafeSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegisterInfo) ??
                              throw new DeviceException(EfstaAtResources.CafeSessionIsClosedError);

            if (DateTime.Now - cafeSession.OpenTime > MaxCafeSessionDuration)
            {
                throw new DeviceException(EfstaAtResources.TooLongCafeSessionErrorFormat, MaxCafeSessionDuration.TotalHours);
            }
        }

        /// <summary>
        /// Keeps an order from being paid twice and links the payment to its earlier bill. With no
        /// stored payment it copies the stored bill's fiscal number into RefFiscalNumber and
        /// registers the transaction. With a stored payment it either hands back the earlier
        /// document number through registerResult with a (null, null) tuple, or throws.
        /// </summary>
        private (Transaction, RootTransactionCompletion) CreateInvoiceTransaction(
            ChequeTask chequeTask,
            Transaction transaction,
            ref CashRegisterResult registerResult)
        {
            Log.Info($"Start of payment for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");

            var paymentTransactionInfo = EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(chequeTask.OrderId);
            if (paymentTransactionInfo != null)
            {
                Log.Error($"There is stored transaction to payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");

                // ReSharper disable once StringLiteralTypo
                var transactionInfo = JsonConvert.DeserializeObject<TransactionInfo>(paymentTransactionInfo.TransactionInfo);
                // A missing result or an OK result counts as a payment that reached the host; any
                // other result code falls through to the exception below.
                if (transactionInfo.Result == null || transactionInfo.Result.ResultCode == ResultCode.OK)
                {
                    // If payment submitted on host but stored only on sender (maybe connection with host is missed),
                    // order recover can require payment repeat on host again and again, but task won't free.
                    if (!string.IsNullOrEmpty(transactionInfo.FiscalNumber) && int.TryParse(transactionInfo.DocumentNumber, out var documentNumber))
                    {
                        // Example: a stored DocumentNumber of "57" yields 57 for both document
                        // numbers; DoCheque sees the non-null result and returns it before
                        // touching the null tuple.
                        registerResult = new CashRegisterResult(null, null, null, null, documentNumber, documentNumber, null, null, null, null, null);
                        return (null, null);
                    }
                }

                // Reached for a stored payment that failed, or that lacks a fiscal number or a
                // numeric document number.
                throw new DeviceException($"There is stored transaction to payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
            }

            var prepayTransactionInfo = EfstaAtPlugin.DataStorage.TryGetBillTransaction(chequeTask.OrderId)?.TransactionInfo;
            if (!string.IsNullOrEmpty(prepayTransactionInfo))
            {
                // ReSharper disable once StringLiteralTypo
                var prepayTransaction = JsonConvert.DeserializeObject<TransactionInfo>(prepayTransactionInfo);
                // If the stored JSON deserializes to null, RefFiscalNumber is set to null, so the
                // payment carries no bill reference.
                transaction.SimpleReceipt.RefFiscalNumber = prepayTransaction?.FiscalNumber;
            }

            var result = EfstaAtService.Register(transaction);

            return (transaction, result);
        }

        /// <summary>
        /// Finds the stored payment to reverse, asks the cashier for a reason, builds a refund bill
        /// from the stored info and registers it. refundedOrderId is the order id stored with the
        /// found record, which can differ from the task's order, so DoCheque removes the right
        /// record afterwards.
        /// </summary>
        private (Transaction, RootTransactionCompletion) DoRefund(ChequeTask chequeTask, IViewManager viewManager, out Guid refundedOrderId)
        {
            Log.Info($"Start of payment return for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");

            var refundingOrderId = chequeTask.OrderId;
            var refundingOrder = PluginContext.Operations.TryGetOrderById(refundingOrderId);
            // When the order is no longer in the current data, custom data "PastOrderId_<task id>"
            // supplies the id of the order from the closed shift; new Guid throws FormatException
            // if that text is not a GUID.
            if (refundingOrder == null)
            {
                // Payment refund after shift close:
                var customData = PluginContext.Operations.TryGetCustomData($"PastOrderId_{chequeTask.Id}");
                if (!string.IsNullOrEmpty(customData))
                {
                    Log.Info($"Order from closed shift #{customData}.");
                    refundingOrderId = new Guid(customData);
                }
            }

            var transactionInfo = EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(refundingOrderId);
            // A storno order has no payment of its own, so the payment stored for the storned
            // order is used instead.
            if (transactionInfo == null)
            {
                // Refund returning for storno order
                if (refundingOrder?.StornedOrderId != null)
                {
                    transactionInfo = EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(refundingOrder.StornedOrderId.Value);
                }
            }

            if (transactionInfo == null)
            {
                Log.Error($"There is no stored transaction to return payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                throw new DeviceException($"There is no stored transaction to return payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
            }

            // The keyboard accepts up to 255 characters. On blank input the loop repeats while the
            // yes/no popup returns true; when it returns false the loop ends with a blank reason,
            // and the refund is aborted with an exception.
            string returnReason = null;
            if (viewManager != null)
            {
                do
                {
                    // ReSharper disable once StringLiteralTypo
                    returnReason = viewManager.ShowKeyboard(
                        string.Format(EfstaAtResources.InputPaymentReturnReasonTitleFormat, chequeTask.OrderNumber),
                        string.Empty,
                        false,
                        255);

                    if (!string.IsNullOrWhiteSpace(returnReason)) break;
                } while (viewManager.ShowYesNoPopup(
                    EfstaAtResources.WarningTitle,
                    EfstaAtResources.InputPaymentReturnReasonCancellationConfirmation));

                if (string.IsNullOrWhiteSpace(returnReason))
                {
                    Log.Warn($"Payment return canceled for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                    throw new DeviceException(EfstaAtResources.PaymentReturnCanceled, chequeTask.OrderNumber);
                }
            }
            else
            {
                // Without a view manager the refund proceeds with a null reason and only a warning
                // in the log.
                Log.Warn($"Payment return reason is not specified for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
            }

            refundedOrderId = transactionInfo.OrderId;
            var info = JsonHelper.DeserializeFromJson<TransactionInfo>(transactionInfo.TransactionInfo, true);

            // The refund bill is built from the stored payment info, not from the current order,
            // so it mirrors what was originally registered.
            var transaction = Factory.CreateRefundBill(chequeTask, info, returnReason);

            var registerResult = EfstaAtService.Register(transaction);

            return (transaction, registerResult);
        }

        /// <summary>
        /// Checks state and session age, then runs either the payment path through
        /// CreateInvoiceTransaction or the refund path through DoRefund. The registration result is
        /// checked, the stored payment record is written or removed, the last transaction is
        /// printed, and the fiscal document number is returned.
        /// </summary>
        public CashRegisterResult DoCheque(
            ChequeTask chequeTask,
            IViewManager viewManager,
            IOperationDataContext context)
        {
            LogMethodInfo();
            CheckState();
            CheckDayShiftTimeout();

            (Transaction transaction, RootTransactionCompletion registerResult) operation;
            var billOrder = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            var refundedOrderId = chequeTask.OrderId;

            if (!chequeTask.IsRefund)
            {
                // Only orders with prepayments must be paid in full in this cheque. Example:
                // ResultSum 50 with cash 20 and card 25 gives 45 < 50, so the payment is refused
                // as partial.
                if (chequeTask.PrepaymentIds.Count > 0)
                {
                    var cashPaymentsSum = chequeTask.CashPayments.Sum(p => p.Sum);
                    var cardPaymentsSum = chequeTask.CardPayments.Sum(p => p.Sum);

                    if ((cashPaymentsSum + cardPaymentsSum) < billOrder.ResultSum)
                    {
                        throw new PaymentActionFailedException(EfstaAtResources.PartialPaymentNotSupported, false);
                    }
                }

                CashRegisterResult earlyVoidDueToException = null;
                // Create payment bill:
                var currentTransaction = Factory.CreateOrderTransaction(chequeTask, billOrder);
                // earlyVoidDueToException is only set when the order was already paid earlier, in
                // which case no new transaction was registered.
                operation = CreateInvoiceTransaction(chequeTask, currentTransaction, ref earlyVoidDueToException);
                if (earlyVoidDueToException != null)
                {
                    return earlyVoidDueToException;
                }
            }
            else
            {
                operation = DoRefund(chequeTask, viewManager, out refundedOrderId);
            }

            // The result is checked before anything is stored or printed.
            EfstaAtService.CheckError(operation.registerResult.TraC.Result);

            // ReSharper disable once StringLiteralTypo
            if (!chequeTask.IsRefund)
            {
                // This JSON is what CreateInvoiceTransaction and DoRefund later read back for this
                // order id.
                var info = new TransactionInfo(operation.transaction, operation.registerResult).SerializeToJson(true);
                EfstaAtPlugin.DataStorage.CreatePaymentTransaction(chequeTask.OrderId, info);
            }
            else
            {
                // Uses the id resolved by DoRefund, so a refund for a past-shift or storno order
                // removes the payment stored under that other order.
                EfstaAtPlugin.DataStorage.RemovePaymentTransaction(refundedOrderId);
            }

            PrintLastTransaction(PluginContext.Operations, billOrder);

            // The same document number fills both document number fields of the result.
            var documentNumber = operation.registerResult.TraC.FiscalData.DocumentNumber;
            return new CashRegisterResult(null, null, null, null, documentNumber, documentNumber, null, null, null, null, null);
        }

        /// <summary>
        /// Returns a fixed result with no device data, using empty strings in two positions.
        /// Reports, session opening, pay-in/out and bills all return this.
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            LogMethodInfo();

            return new CashRegisterResult(null, null, null, "", null, null, null, "", null, null, null);
        }

        /// <summary>
        /// Without a passed session, the cash register and its open session are found through
        /// settings.DeviceId rather than the DeviceId property. The Z-report markup is fetched, the
        /// close transaction is registered and checked, the close is audited with the session
        /// number and open time, and the report is printed.
        /// </summary>
        public CashRegisterResult DoZReport(
            ICafeSession cafeSession,
            ZReportTask task,
            IUser cashier,
            IViewManager viewManager)
        {
            LogMethodInfo();
            CheckState();

            ICafeSession session;
            ICashRegisterInfo reportInfoCashRegister;

            if (cafeSession == null)
            {
                reportInfoCashRegister = PluginContext.Operations.GetCashRegisterInfoById(settings.DeviceId.Value);
                session = PluginContext.Operations.TryGetCafeSessionByCashRegister(reportInfoCashRegister)
                          ?? throw new DeviceException(EfstaAtResources.CafeSessionIsClosedError);
            }
            else
            {
                session = cafeSession;
                reportInfoCashRegister = cafeSession.CashRegister;
            }
            
            Document reportDoc;
            try
            {
                // Fetched before the close transaction, so a markup failure is logged and rethrown
                // before any close is registered.
                reportDoc = PluginContext.Operations.GetReportMarkupById("Z_REPORT", reportInfoCashRegister);
            }
            catch (Exception ex)
            {
                Log.Error("Cannot get Z-report markup.", ex);
                throw;
            }

            var closeTransaction = Factory.CreateCafeSessionClosedTransaction();
            var closeResult = EfstaAtService.Register(closeTransaction);

            EfstaAtService.CheckError(closeResult.TraC.Result);

            EfstaAtService.RegisterAudit(
                AuditEvent.CafeSessionClosed,
                cashier,
                session.Number,
                session.OpenTime.ToCustomString());

            // Printing does not throw on an unavailable printer; PrintDocument records an audit
            // event instead.
            PrintDocument(PluginContext.Operations.GetReportPrinter(), reportDoc, cashier);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Always returns a default status object; the task is not used.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            LogMethodInfo();

            return new CashRegisterStatus();
        }

        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();
            CheckState();

            // Uses the DeviceId property, whereas DoZReport uses settings.DeviceId when it has to
            // look the cash register up itself.
            var reportInfoCashRegister = PluginContext.Operations.GetCashRegisterInfoById(DeviceId);

            Document xReportDoc;
            try
            {
                xReportDoc = PluginContext.Operations.GetReportMarkupById("X_REPORT", reportInfoCashRegister);

                // Wait print X/Z report: EFR750 complaing on printing X/Z report twice
                var printTransaction = Factory.PrintCustomDocumentTransaction(cashier);
                var printResult = EfstaAtService.Register(printTransaction);

                EfstaAtService.CheckError(printResult.TraC.Result);
            }
            catch (Exception ex)
            {
                Log.Error("Cannot get X-report markup.", ex);
                throw;
            }

            PrintDocument(PluginContext.Operations.GetReportPrinter(), xReportDoc, cashier);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Text printing is not offered, which matches CanPrintText = false in
        /// GetCashRegisterDriverParameters.
        /// </summary>
        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Registers the session-opened transaction under the given cashier and checks its result;
        /// no document is printed.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();
            CheckState();

            var openTransaction = Factory.CreateCafeSessionOpenedTransaction(cashier);
            EfstaAtService.CheckError(EfstaAtService.Register(openTransaction).TraC.Result);

            return GetCashRegisterData();
        }

        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            // Pay-in passes the sum unchanged, while DoPayOut negates it, so a pay-out of 30 is
            // registered as -30.
            return DoPayInOut(task.Sum);
        }

        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            return DoPayInOut(-task.Sum);
        }

        /// <summary>
        /// Unlike the cheque and report paths, this does not call CheckState. The signed sum goes
        /// into one payment transaction, and the last transaction is printed on the bill printer
        /// chosen for a null order.
        /// </summary>
        private CashRegisterResult DoPayInOut(decimal sum)
        {
            LogMethodInfo();

            EfstaAtService.CheckError(EfstaAtService.Register(Factory.CreatePaymentTransaction(sum)).TraC.Result);

            PrintLastTransaction(PluginContext.Operations, null);

            return GetCashRegisterData();
        }

        /// <summary>
        /// Sends a document whose only markup is a "pulse" element to the receipt printer. When no
        /// printer is found it returns quietly, and the Print result is not checked.
        /// </summary>
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();

            var printerQueue = PluginContext.Operations.TryGetReceiptChequePrinter(true);
            if (printerQueue == null)
            {
                return;
            }

            var printingModel = new Document { Markup = new XElement(XName.Get("pulse")) };
            PluginContext.Operations.Print(printerQueue, printingModel, false);

            PluginContext.Log.InfoFormat($"{cashier.Name} open drawer.");
        }

        public bool IsDrawerOpened()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reports an empty list of supported commands.
        /// </summary>
        public QueryInfoResult GetQueryInfo()
        {
            LogMethodInfo();
            return new QueryInfoResult(new List<SupportedCommand>(), false);
        }

        public DirectIoResult DirectIo(DirectIoTask task, IUser cashier)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Swallows RemotingException silently and logs any other exception, so Start and Stop go
        /// on after a failed dispose.
        /// </summary>
        private void Unsubscribe()
        {
            try
            {
                resources?.Dispose();
            }
            catch (RemotingException)
            {
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Unexpected exception.", ex);
            }
        }

        /// <summary>
        /// Builds the bill through Factory. A refund registers a void of the completion that
        /// CreateOrderBill returns, otherwise the bill itself is registered. Any failure is
        /// rethrown as OperationCanceledException with only the message. On success the last
        /// transaction is printed, then the bill record is stored or deleted.
        /// </summary>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            LogMethodInfo();

            Transaction transaction;
            RootTransactionCompletion transactionResult;
            try
            {
                transaction = Factory.CreateOrderBill(
                    billTask, 
                    out var transactionCompletion);

                transactionResult = billTask.IsRefund
                    ? EfstaAtService.RegisterVoid(transactionCompletion)
                    : EfstaAtService.Register(transaction);

                EfstaAtService.CheckError(transactionResult.TraC.Result);
            }
            catch (Exception ex)
            {
                throw new OperationCanceledException(ex.Message);
            }

            // ReSharper disable once StringLiteralTypo
            var info = new TransactionInfo(transaction, transactionResult).SerializeToJson(true);
            var operations = PluginContext.Operations;
            var order = operations.GetOrderById(billTask.OrderId);

            PrintLastTransaction(operations, order);

            if (!billTask.IsRefund)
            {
                // The stored bill is what CreateInvoiceTransaction reads to set RefFiscalNumber
                // when this order is paid.
                EfstaAtPlugin.DataStorage.CreateOrUpdateBillTransaction(order.Id, info);
            }
            else
            {
                // A refunded bill deletes the record, so a later payment carries no bill
                // reference.
                EfstaAtPlugin.DataStorage.DeleteBillTransaction(order.Id);
            }

            return GetCashRegisterData();
        }

        /// <summary>
        /// Picks the bill printer for the order's first section, or the one for a null section when
        /// there is no order. When no printer is found, nothing is printed and no audit is
        /// recorded.
        /// </summary>
        private static void PrintLastTransaction(IOperationService operations, IOrder order)
        {
            var printerQueue = order != null
                ? operations.TryGetBillPrinter(order.GetFirstSectionOrDefault(), true)
                : operations.TryGetBillPrinter(null, true);
            var cashier = operations.GetCurrentUser();

            if (printerQueue != null)
            {
                PrintDocument(printerQueue, PrintDocumentGenerator.GenerateBillDocument(), cashier);
            }
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            throw new NotSupportedException();
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Advertises 48 columns for each font, barcode printing, bill tasks and non-fiscal prepay
        /// cheques, and reports cancellation, logo, QR code and text printing as unsupported.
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

        /// <summary>
        /// A false return from Print is recorded as a PrinterUnavailable audit for the cashier
        /// rather than thrown, so callers carry on after a failed print.
        /// </summary>
        internal static void PrintDocument(IPrinterQueueRef printer, Document document, IUser cashier)
        {
            if (!PluginContext.Operations.Print(printer, document, false))
            {
                EfstaAtService.RegisterAudit(AuditEvent.PrinterUnavailable, cashier);
            }
        }
    }
}

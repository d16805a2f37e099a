/*
 * Stand-in for the host program's plug-in API (the "Front" POS): the entry points a plug-in sees,
 * written from the plug-in's calls only. PluginContext is set up by FrontHost (Host.cs).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }

        internal static Action ShutdownRequested;

        /// <summary>Asks the host to unload the plug-in: the host disposes it.</summary>
        public static void Shutdown() => ShutdownRequested?.Invoke();
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IPluginIntegrationService
    {
        string GetApplicationVersion();
        string GetDataStorageDirectoryPath();
    }

    public interface IOperationDataContext { }

    /// <summary>Called by the host before a cash register does a cheque task; throws to refuse it.</summary>
    public interface IChequeTaskProcessor
    {
        void BeforeDoCheque(ChequeTask chequeTask, ICashRegisterInfo cashRegister, IViewManager viewManager);
    }

    /// <summary>A host question answered by the plug-in's resolver.</summary>
    public interface IResolvingNotification<TArg, TResult>
    {
        IDisposable Subscribe(Func<TArg, TResult> resolver);
    }

    public interface IOperationService
    {
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable RegisterExternalOperation<TInput, TOutput>(string serviceName, string methodName, Func<(TInput input, ITerminal caller), TOutput> handler);
        TOutput CallExternalOperation<TInput, TOutput>(int moduleId, string serviceName, string methodName, TInput input, ITerminal terminal);

        IHostTerminalSettings GetHostTerminalSettings();
        IRestaurant GetRestaurant();
        ITerminal GetHostTerminal();
        IEnumerable<ITerminalsGroup> GetTerminalsGroups();
        IEnumerable<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group);
        IEnumerable<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group);
        IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale();

        ICashRegisterInfo GetCashRegisterInfoById(Guid id);
        ICashRegisterInfo TryGetCashRegisterInfoById(Guid id);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IUser GetCurrentUser();
        ICredentials AuthenticateByPin(string pin);
        string TryGetCustomData(string key);

        Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister);
        IPrinterQueueRef GetReportPrinter();
        IPrinterQueueRef TryGetBillPrinter(IRestaurantSection section, bool allowDefault);
        IPrinterQueueRef TryGetReceiptChequePrinter(bool allowDefault);
        bool Print(IPrinterQueueRef printer, Document document, bool throwOnError);
    }

    public interface INotificationService
    {
        IObservable<IUser> CurrentUserChanged { get; }
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
        IObservable<IRestaurant> RestaurantChanged { get; }
        IObservable<EntityChangedEventArgs<ITerminal>> TerminalChanged { get; }
        IObservable<(IOrder Order, IUser User)> OrderBillCancelled { get; }
        IObservable<(IOrder Order, IUser User, IViewManager ViewManager)> BeforeDeleteOrder { get; }
        IObservable<(IOrder Order, Guid[] newOrderIds, IUser User)> OrderSplittedByCashRegisters { get; }
        IObservable<(IOrder Order, IReadOnlyCollection<IOrderRootItem> MainItems, IReadOnlyCollection<IOrderModifierItem> Modifiers, IDeletionMethod DeletionMethod, IUser User, IViewManager ViewManager)> BeforeDeletePrintedItems { get; }
        IObservable<(IOrder Order, IReadOnlyCollection<IOrderRootItem> MainItems, IReadOnlyCollection<IOrderModifierItem> Modifiers, IUser User, IViewManager ViewManager)> BeforeDeleteNonPrintedItems { get; }
        IResolvingNotification<IOrder, IPointOfSale> BillChequePosResolving { get; }
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)] public sealed class PublicAPIAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class CanBeNullAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class NotNullAttribute : Attribute { }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }
    public class PaymentSystemRegistrationException : Exception { public PaymentSystemRegistrationException(string message) : base(message) { } }
    public class ExternalOperationFailedException : Exception { public ExternalOperationFailedException(string message, Exception inner = null) : base(message, inner) { } }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }
        public DeviceException(string format, params object[] args) : base(string.Format(format, args)) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = true) : base(message) { CanRetry = canRetry; }
        public bool CanRetry { get; }
    }
}

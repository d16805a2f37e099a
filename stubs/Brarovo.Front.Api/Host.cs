/*
 * Stand-in for the host program itself: one terminal of a terminal group, with its restaurant,
 * cash registers, shifts, orders, printers, users and plug-in data store held in memory. It sets
 * PluginContext up, loads a plug-in as the host does, raises the host's notifications and keeps
 * what the plug-in registers. Its licence check always refuses: registering a cash register
 * factory throws LicenseRestrictionException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Xml.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Host
{
    /// <summary>Answers a host question with the first resolver that gives an answer.</summary>
    public sealed class Resolver<TArg, TResult> : IResolvingNotification<TArg, TResult>
    {
        private readonly List<Func<TArg, TResult>> resolvers = new List<Func<TArg, TResult>>();

        public IDisposable Subscribe(Func<TArg, TResult> resolver)
        {
            resolvers.Add(resolver);
            return Disposable.Create(() => resolvers.Remove(resolver));
        }

        public TResult Resolve(TArg arg) => resolvers.Select(r => r(arg)).FirstOrDefault(r => r != null);
    }

    public sealed class FrontHost : IOperationService, INotificationService, ILog, IPluginIntegrationService
    {
        #region State

        public FrontHost(string dataStorageDirectoryPath, string applicationVersion = "8.1.2.0")
        {
            DataStorageDirectoryPath = dataStorageDirectoryPath;
            ApplicationVersion = applicationVersion;
            Group.Terminals.Add(HostTerminal);
            Group.MainTerminal = HostTerminal;
        }

        public string DataStorageDirectoryPath { get; }
        public string ApplicationVersion { get; set; }
        public Restaurant Restaurant { get; set; } = new Restaurant();
        public Terminal HostTerminal { get; } = new Terminal { Name = "Terminal 1" };
        public TerminalsGroup Group { get; } = new TerminalsGroup { Name = "Group 1" };
        public HostTerminalSettings TerminalSettings { get; } = new HostTerminalSettings();
        public List<CashRegisterInfo> CashRegisters { get; } = new List<CashRegisterInfo>();
        public List<PointOfSale> PointsOfSale { get; } = new List<PointOfSale>();
        public List<CafeSession> CafeSessions { get; } = new List<CafeSession>();
        public Dictionary<Guid, IOrder> Orders { get; } = new Dictionary<Guid, IOrder>();
        public Dictionary<string, string> CustomData { get; } = new Dictionary<string, string>();
        public IUser CurrentUser { get; private set; }
        public Printer ReportPrinter { get; } = new Printer { Name = "Report printer" };
        public Printer BillPrinter { get; } = new Printer { Name = "Bill printer" };
        public Printer ReceiptChequePrinter { get; } = new Printer { Name = "Receipt printer" };
        public List<(string Caption, Action<(IViewManager vm, IReceiptPrinter printer)> Callback)> MenuButtons { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();

        /// <summary>External operations by terminal, service and method; the plug-in's own go under the host terminal.</summary>
        public Dictionary<(Guid terminalId, string service, string method), Func<object, ITerminal, object>> ExternalOperations { get; } =
            new Dictionary<(Guid, string, string), Func<object, ITerminal, object>>();

        /// <summary>The licence module of the loaded plug-in.</summary>
        public int? LicenseModuleId { get; private set; }
        public IFrontPlugin Plugin { get; private set; }

        #endregion
        #region Plug-in loading

        /// <summary>Makes this host the one the plug-in's PluginContext talks to.</summary>
        public void Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
        }

        /// <summary>Creates the plug-in as the host does; a plug-in that asks for shutdown is disposed at once.</summary>
        public IFrontPlugin LoadPlugin(Type pluginType)
        {
            Install();
            LicenseModuleId = pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId;
            var shutdownRequested = false;
            PluginContext.ShutdownRequested = () => shutdownRequested = true;
            IFrontPlugin plugin;
            try
            {
                plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
            }
            catch (TargetInvocationException e)
            {
                Error("Plug-in " + pluginType.FullName + " failed to start.", e.InnerException);
                throw e.InnerException;
            }
            Info($"Plug-in {pluginType.FullName} created.");
            Plugin = plugin;
            if (shutdownRequested)
                UnloadPlugin();
            return plugin;
        }

        public void UnloadPlugin()
        {
            Info("Plug-in shutdown: disposing " + Plugin?.GetType().FullName);
            Plugin?.Dispose();
            Plugin = null;
        }

        #endregion
        #region Host actions

        public CafeSession OpenCafeSession(CashRegisterInfo cashRegister, DateTime? openTime = null)
        {
            var session = new CafeSession
            {
                Number = CafeSessions.Count(s => s.CashRegister.Id == cashRegister.Id) + 1,
                OpenTime = openTime ?? DateTime.Now,
                CashRegister = cashRegister
            };
            CafeSessions.Add(session);
            return session;
        }

        public void CloseCafeSession(CafeSession session) => session.CloseTime = DateTime.Now;

        public void ChangeCurrentUser(IUser user)
        {
            CurrentUser = user;
            CurrentUserChanged.OnNext(user);
        }

        public void ChangeRestaurant(Restaurant restaurant)
        {
            Restaurant = restaurant;
            RestaurantChanged.OnNext(restaurant);
        }

        public void ChangeTerminal(Terminal terminal) => TerminalChanged.OnNext(new EntityChangedEventArgs<ITerminal>(terminal));

        public void ChangeCulture(CultureInfo culture, CultureInfo uiCulture)
        {
            TerminalSettings.Culture = culture;
            TerminalSettings.UICulture = uiCulture;
            CurrentCultureChanged.OnNext((culture, uiCulture));
        }

        #endregion
        #region Notifications

        public readonly Subject<IUser> CurrentUserChanged = new Subject<IUser>();
        public readonly Subject<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged = new Subject<(CultureInfo, CultureInfo)>();
        public readonly Subject<IRestaurant> RestaurantChanged = new Subject<IRestaurant>();
        public readonly Subject<EntityChangedEventArgs<ITerminal>> TerminalChanged = new Subject<EntityChangedEventArgs<ITerminal>>();
        public readonly Subject<(IOrder Order, IUser User)> OrderBillCancelled = new Subject<(IOrder, IUser)>();
        public readonly Subject<(IOrder Order, IUser User, IViewManager ViewManager)> BeforeDeleteOrder = new Subject<(IOrder, IUser, IViewManager)>();
        public readonly Subject<(IOrder Order, Guid[] newOrderIds, IUser User)> OrderSplittedByCashRegisters = new Subject<(IOrder, Guid[], IUser)>();
        public readonly Subject<(IOrder Order, IReadOnlyCollection<IOrderRootItem> MainItems, IReadOnlyCollection<IOrderModifierItem> Modifiers, IDeletionMethod DeletionMethod, IUser User, IViewManager ViewManager)> BeforeDeletePrintedItems =
            new Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager)>();
        public readonly Subject<(IOrder Order, IReadOnlyCollection<IOrderRootItem> MainItems, IReadOnlyCollection<IOrderModifierItem> Modifiers, IUser User, IViewManager ViewManager)> BeforeDeleteNonPrintedItems =
            new Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager)>();
        public readonly Resolver<IOrder, IPointOfSale> BillChequePosResolving = new Resolver<IOrder, IPointOfSale>();

        IObservable<IUser> INotificationService.CurrentUserChanged => CurrentUserChanged;
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> INotificationService.CurrentCultureChanged => CurrentCultureChanged;
        IObservable<IRestaurant> INotificationService.RestaurantChanged => RestaurantChanged;
        IObservable<EntityChangedEventArgs<ITerminal>> INotificationService.TerminalChanged => TerminalChanged;
        IObservable<(IOrder Order, IUser User)> INotificationService.OrderBillCancelled => OrderBillCancelled;
        IObservable<(IOrder Order, IUser User, IViewManager ViewManager)> INotificationService.BeforeDeleteOrder => BeforeDeleteOrder;
        IObservable<(IOrder Order, Guid[] newOrderIds, IUser User)> INotificationService.OrderSplittedByCashRegisters => OrderSplittedByCashRegisters;
        IObservable<(IOrder Order, IReadOnlyCollection<IOrderRootItem> MainItems, IReadOnlyCollection<IOrderModifierItem> Modifiers, IDeletionMethod DeletionMethod, IUser User, IViewManager ViewManager)> INotificationService.BeforeDeletePrintedItems => BeforeDeletePrintedItems;
        IObservable<(IOrder Order, IReadOnlyCollection<IOrderRootItem> MainItems, IReadOnlyCollection<IOrderModifierItem> Modifiers, IUser User, IViewManager ViewManager)> INotificationService.BeforeDeleteNonPrintedItems => BeforeDeleteNonPrintedItems;
        IResolvingNotification<IOrder, IPointOfSale> INotificationService.BillChequePosResolving => BillChequePosResolving;

        #endregion
        #region Operations

        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory) =>
            throw new LicenseRestrictionException($"No licence for module {LicenseModuleId}: cash register factory {factory.FactoryCode} is not registered.");

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Register(ChequeTaskProcessors, processor);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) =>
            Register(MenuButtons, (caption, callback));

        private static IDisposable Register<T>(List<T> list, T item)
        {
            list.Add(item);
            return Disposable.Create(() => list.Remove(item));
        }

        public IDisposable RegisterExternalOperation<TInput, TOutput>(string serviceName, string methodName, Func<(TInput input, ITerminal caller), TOutput> handler)
        {
            var key = (HostTerminal.Id, serviceName, methodName);
            ExternalOperations[key] = (input, caller) => handler(((TInput)input, caller));
            return Disposable.Create(() => ExternalOperations.Remove(key));
        }

        public TOutput CallExternalOperation<TInput, TOutput>(int moduleId, string serviceName, string methodName, TInput input, ITerminal terminal)
        {
            if (!ExternalOperations.TryGetValue((terminal.Id, serviceName, methodName), out var operation))
                throw new ExternalOperationFailedException($"Terminal {terminal.Name} does not answer {serviceName}.{methodName}.");
            try
            {
                return (TOutput)operation(input, HostTerminal);
            }
            catch (Exception e)
            {
                throw new ExternalOperationFailedException($"{serviceName}.{methodName} failed on terminal {terminal.Name}: {e.Message}", e);
            }
        }

        public IHostTerminalSettings GetHostTerminalSettings() => TerminalSettings;
        public IRestaurant GetRestaurant() => Restaurant;
        public ITerminal GetHostTerminal() => HostTerminal;
        public IEnumerable<ITerminalsGroup> GetTerminalsGroups() => new[] { Group };
        public IEnumerable<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group) => ((TerminalsGroup)group).Terminals;
        public IEnumerable<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group) => ((TerminalsGroup)group).Sections;
        public IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale() => PointsOfSale;

        public ICashRegisterInfo GetCashRegisterInfoById(Guid id) =>
            TryGetCashRegisterInfoById(id) ?? throw new InvalidOperationException($"Cash register {id} not found.");

        public ICashRegisterInfo TryGetCashRegisterInfoById(Guid id) => CashRegisters.SingleOrDefault(c => c.Id == id);

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) =>
            CafeSessions.LastOrDefault(s => s.CloseTime == null && s.CashRegister.Id == cashRegister.Id);

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException($"Order {id} not found.");
        public IOrder TryGetOrderById(Guid id) => Orders.TryGetValue(id, out var order) ? order : null;
        public IUser GetCurrentUser() => CurrentUser;

        /// <summary>This host knows no PIN users.</summary>
        public ICredentials AuthenticateByPin(string pin) => throw new UnauthorizedAccessException("Unknown PIN.");

        public string TryGetCustomData(string key) => CustomData.TryGetValue(key, out var value) ? value : null;

        /// <summary>Builds the X or Z report from the cash register's current shift and the orders held.</summary>
        public Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister)
        {
            var session = TryGetCafeSessionByCashRegister(cashRegister);
            return new Document
            {
                Markup = new XElement("doc",
                    new XElement("f1", reportId),
                    new XElement("left", $"{cashRegister.Name} #{cashRegister.Number}"),
                    new XElement("left", session == null ? "Shift closed" : $"Shift #{session.Number} opened {session.OpenTime:yyyy-MM-dd HH:mm}"),
                    new XElement("left", $"Orders: {Orders.Count}, total {Orders.Values.Sum(o => o.ResultSum).ToString("0.00", CultureInfo.InvariantCulture)}"),
                    new XElement("left", $"Printed {DateTime.Now:yyyy-MM-dd HH:mm} by {CurrentUser?.Name}"))
            };
        }

        public IPrinterQueueRef GetReportPrinter() => ReportPrinter;

        public IPrinterQueueRef TryGetBillPrinter(IRestaurantSection section, bool allowDefault) =>
            (section as RestaurantSection)?.BillPrinter ?? (allowDefault ? BillPrinter : null);

        public IPrinterQueueRef TryGetReceiptChequePrinter(bool allowDefault) => ReceiptChequePrinter;

        public bool Print(IPrinterQueueRef printer, Document document, bool throwOnError)
        {
            var queue = (Printer)printer;
            if (!queue.Available)
            {
                Warn($"Printer {queue.Name} is unavailable.");
                return throwOnError ? throw new InvalidOperationException($"Printer {queue.Name} is unavailable.") : false;
            }
            queue.Printed.Add(document);
            return true;
        }

        #endregion
        #region Integration and log

        public string GetApplicationVersion() => ApplicationVersion;
        public string GetDataStorageDirectoryPath() => DataStorageDirectoryPath;

        public List<string> LogLines { get; } = new List<string>();
        /// <summary>Where the log is echoed for the user to read; null keeps it in LogLines only.</summary>
        public TextWriter LogOutput { get; set; } = Console.Out;

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} {level,-5} {message}";
            lock (LogLines)
            {
                LogLines.Add(line);
                LogOutput?.WriteLine(line);
            }
        }

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", args.Length == 0 ? format : string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        #endregion
    }
}

/*
 * The host instantiates this plugin; its constructor aligns the synchronization context and
 * cultures with the host terminal, registers the cash register factory, cheque task processor and
 * a menu button, then adds change subscriptions, records a start audit event and configures the
 * EFR integration. Each registration returns an IDisposable pushed onto one stack, which Dispose
 * unwinds before recording a stop audit event. The static storage, synchronization context and
 * cache service are shared with the rest of the plugin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using JetBrains.Annotations;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.LocalStorage;
using Brarovo.Front.Api.EfstaAt.Subscriptions;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaAt
{
    [UsedImplicitly]
    [PluginLicenseModuleId(ModuleId)]
    public sealed class EfstaAtPlugin : IFrontPlugin, IDisposable
    {
        #region Constants

        internal const int ModuleId = 21069701;

        #endregion
        #region Static

        internal static readonly Storage DataStorage = new Storage();
        internal static readonly SynchronizationContext MainSynchronizationContext = new SynchronizationContext();

        internal static CacheService CacheService;

        #endregion
        #region Properties

        // holds our subscriptions so that we can remove them easily
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        #endregion
        #region Methods

        public EfstaAtPlugin()
        {
            // Set before anything else, so work started from the constructor thread sees
            // MainSynchronizationContext as the current context.
            SynchronizationContext.SetSynchronizationContext(MainSynchronizationContext);
            var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
            Thread.CurrentThread.CurrentUICulture = hostTerminalSettings.Culture;
            Thread.CurrentThread.CurrentCulture = hostTerminalSettings.Culture;
            // The default thread cultures make threads created later start in the host terminal
            // culture too, not only the constructor thread.
            CultureInfo.DefaultThreadCurrentUICulture = hostTerminalSettings.Culture;
            CultureInfo.DefaultThreadCurrentCulture = hostTerminalSettings.Culture;
            // Assigned to the static field and pushed in one step, so the cache service is
            // disposed with the other subscriptions.
            subscriptions.Push(CacheService = new CacheService());
            ConfigService.CheckVersions();
            var cashRegisterFactory = new EfstaAtFactory();
            try
            {
                subscriptions.Push(PluginContext.Operations.RegisterCashRegisterFactory(cashRegisterFactory));
                subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(EfstaAtChequeTaskProcessor.Instance));
                subscriptions.Push( PluginContext.Operations.AddButtonToPluginsMenu( "SAFT REPORT", RestaurantHelpers.GetSAFTReport ) );
                // initialize an appropriate Ui dispatcher
                UiDispatcher.InitializeUiDispatcher();
            }
            catch (LicenseRestrictionException e)
            {
                // A license restriction or failed registration shuts the plugin down and returns
                // early, skipping the later subscriptions, start audit and EFR configuration;
                // registrations already pushed stay on the stack.
                Log.Warn(e.Message);
                PluginContext.Shutdown();
                return;
            }
            catch (PaymentSystemRegistrationException e)
            {
                Log.Warn("EfstaAtFactory wasn't registered. Reason: " + e.Message);
                PluginContext.Shutdown();
                return;
            }
            // Reached only when all three registrations and the UI dispatcher setup succeeded.
            Log.Info("EfstaAtFactory was successfully registered on server.");
            // Subscribe to all required updates.
            subscriptions.Push(Subscription.SubscriptionsList(hostTerminalSettings));
            // register plugin start
            EfstaAtService.RegisterAudit(AuditEvent.PluginStarted);
            // Configure integration with EFR.
            EfstaAtService.Configure();
        }

        public void Dispose()
        {
            // Popping from the stack disposes in reverse registration order, so the last
            // subscription added is removed first.
            while (subscriptions.Any())
            {
                var subscriptionToDispose = subscriptions.Pop();
                try
                {
                    // Only RemotingException is swallowed; any other exception leaves the loop,
                    // skipping the remaining items and the stop audit.
                    subscriptionToDispose.Dispose();
                }
                catch (RemotingException)
                {
                    // ignore errors on disposing
                }
            }
            // register plugin stop
            EfstaAtService.RegisterAudit(AuditEvent.PluginStopped);
        }

        #endregion
    }
}

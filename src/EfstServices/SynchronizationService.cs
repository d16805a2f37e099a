/*
 * Keeps the EFR service address consistent across the terminals of one group, with a server side
 * that publishes it and a client side that receives it through external operations.
 * SubscribeAsServer exposes the current host and port for clients to pull, pushes the address to
 * every terminal but the main one at start and on each ConfigService.EfrAddressChanged event, and
 * pushes it again to any terminal whose change is reported. SubscribeAsClient first pulls the
 * address from the main terminal and then registers the operation through which pushes arrive.
 * Both return a CompositeDisposable whose disposal removes their registrations and subscriptions.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Unit = System.Reactive.Unit;

namespace Brarovo.Front.Api.EfstaAt.EfstServices
{
    static class SynchronizationService
    {
        private const string ServiceName = "EfstaService";
        /// <summary>
        /// Taken via nameof, so renaming GetEfrAddress also changes the operation name clients
        /// call.
        /// </summary>
        private const string GetEfrAddressMethodName = nameof(GetEfrAddress);
        /// <summary>
        /// Must match the name SubscribeAsClient registers, since the server calls it by this
        /// string.
        /// </summary>
        private const string SetEfrAddressMethodName = "SetEfrAddress";
        private const int ModuleId = EfstaAtPlugin.ModuleId;

        internal static IDisposable SubscribeAsServer()
        {
            var disposable = new CompositeDisposable();

            // Lets clients pull the address on demand; the Unit argument is ignored.
            disposable.Add(PluginContext.Operations.RegisterExternalOperation<Unit, (string host, int port)>(ServiceName, GetEfrAddressMethodName, _ => GetEfrAddress()));

            // StartWith sends the current address once right after subscribing, so terminals get
            // it even if no change event ever fires; events are observed on the task pool, so
            // sends run off the thread that raised the event.
            disposable.Add(
                Observable.FromEventPattern<(string host, int port)>(
                        handler => ConfigService.EfrAddressChanged += handler,
                        handler => ConfigService.EfrAddressChanged -= handler,
                        TaskPoolScheduler.Default)
                    .Select(e => e.EventArgs)
                    .StartWith(GetEfrAddress())
                    .Subscribe(SendEfrAddressToAll)
            );

            // A change reported for any terminal other than the main one triggers a fresh push of
            // the current address to that terminal alone.
            disposable.Add(
                PluginContext.Notifications.TerminalChanged
                    .Select(e => e.Entity)
                    .Where(terminal => !Equals(terminal, RestaurantHelpers.CurrentGroup.MainTerminal))
                    .Subscribe(terminal => SendEfrAddressTo(terminal, GetEfrAddress()))
            );

            return disposable;
        }

        private static void SendEfrAddressToAll((string host, int port) efrAddress)
        {
            // The group's terminal list is read again on every send, so terminals added later are
            // included.
            foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(RestaurantHelpers.CurrentGroup)
                         .Where(terminal => !Equals(terminal, RestaurantHelpers.CurrentGroup.MainTerminal)))
            {
                SendEfrAddressTo(terminal, efrAddress);
            }
        }

        private static void SendEfrAddressTo(Brarovo.Front.Api.Data.Organization.ITerminal terminal,
            (string host, int port) efrAddress)
        {
            if (terminal == null)
                throw new ArgumentNullException(nameof(terminal));

            // A failure for one terminal is only logged, so SendEfrAddressToAll continues with the
            // rest; other exception types propagate.
            try
            {
                PluginContext.Operations.CallExternalOperation<(string host, int port), Unit>(
                    ModuleId, ServiceName, SetEfrAddressMethodName, efrAddress, terminal);
            }
            catch (ExternalOperationFailedException ex)
            {
                PluginContext.Log.Warn($"Couldn't send EFR address to the terminal {terminal.Name} ({terminal.Id}): {ex.Message}");
            }
        }

        /// <summary>
        /// Read from ConfigService.Config on every call and not kept here.
        /// </summary>
        private static (string host, int port) GetEfrAddress() => (ConfigService.Config.Host, ConfigService.Config.Port);

        internal static IDisposable SubscribeAsClient()
        {
            // The pull runs before the setter below is registered, so a push sent in the meantime
            // cannot be received and is only logged as a warning on the sending side.
            TryUpdateEfrAddressFromMainTerminal();

            var disposable = new CompositeDisposable();
            disposable.Add(PluginContext.Operations.RegisterExternalOperation<(string host, int port), Unit>(ServiceName, SetEfrAddressMethodName, x =>
            {
                // The source label passed to UpdateEfrAddress tells pushed values apart from
                // pulled ones.
                ConfigService.UpdateEfrAddress(x.Item1.host, x.Item1.port, "main terminal (set)");
                return Unit.Default;
            }));
            return disposable;
        }

        private static void TryUpdateEfrAddressFromMainTerminal()
        {
            var mainTerminal = RestaurantHelpers.CurrentGroup.MainTerminal;
            if (mainTerminal == null) return; // This terminal is the main terminal

            try
            {
                var response = PluginContext.Operations.CallExternalOperation<Unit, (string host, int port)>(
                    ModuleId, ServiceName, GetEfrAddressMethodName, Unit.Default, mainTerminal);

                (string host, int port) = response;
                ConfigService.UpdateEfrAddress(host, port, "main terminal (get)");
            }
            catch (ExternalOperationFailedException ex)
            {
                // A failed pull leaves the current address unchanged; a later push from the server
                // can still update it.
                PluginContext.Log.Warn($"Couldn't get EFR address from the terminal {mainTerminal.Name} ({mainTerminal.Id}): {ex.Message}");
            }
        }
    }
}

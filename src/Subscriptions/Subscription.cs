/*
 * Builds the plugin's runtime subscriptions as one CompositeDisposable, so the caller removes all
 * of them with a single Dispose. They cover restaurant and terminal changes, an About menu button,
 * user logon and logout auditing, terminal-role synchronization, EFR reconfiguration on property
 * changes, culture updates and order changes.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using JetBrains.Annotations;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.Resources;
using Brarovo.Front.Api.EfstaAt.Ui;

namespace Brarovo.Front.Api.EfstaAt.Subscriptions
{
    internal static class Subscription
    {
        [MustUseReturnValue]
        public static IDisposable SubscriptionsList(IHostTerminalSettings terminalSettings)
        {
            var subscriptions = new CompositeDisposable();
            subscriptions.Add(RestaurantHelpers.SubscribeRestaurantChanges());
            subscriptions.Add(RestaurantHelpers.SubscribeTerminalChanges());
            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                EfstaAtResources.AboutMenuButtonText,
                x => AboutViewer.Show(x.Item1)));
            // Scan pairs each user notification with the previous one, starting from (null, null):
            // users A then B give (null, A) and then (A, B), so the first change audits only A's
            // logon and the second audits A's logout and B's logon; a null user logs out the
            // previous one with no new logon.
            subscriptions.Add(PluginContext.Notifications.CurrentUserChanged
                .Scan(default((IUser oldUser, IUser newUser)),
                    (x, currentUser) => (oldUser: x.newUser, newUser: currentUser))
                .Subscribe(x =>
                {
                    if (x.oldUser != null)
                    {
                        EfstaAtService.RegisterAudit(AuditEvent.UserLogout, x.oldUser, x.oldUser.Name);
                    }
                    if (x.newUser != null)
                    {
                        EfstaAtService.RegisterAudit(AuditEvent.UserLogon, x.newUser, x.newUser.Name);
                    }
                }));
            // The main terminal subscribes as the synchronization server and every other terminal
            // as a client.
            subscriptions.Add(terminalSettings.IsMainTerminal
                ? SynchronizationService.SubscribeAsServer()
                : SynchronizationService.SubscribeAsClient());
            // Either change stream triggers the same handler, which reconfigures EFR before
            // auditing the change.
            subscriptions.Add(Observable
                .Merge(RestaurantHelpers.RestaurantPropertiesChanged.Select(_ => Unit.Default),
                    RestaurantHelpers.TerminalPropertiesChanged.Select(_ => Unit.Default))
                .Subscribe(_ =>
                {
                    EfstaAtService.Configure();
                    EfstaAtService.RegisterAudit(AuditEvent.RestaurantPropertiesChanged);
                }));
            subscriptions.Add(PluginContext.Notifications.CurrentCultureChanged.Subscribe(cultures => ReinitializeCultureSubscribe(cultures.Item1, cultures.Item2)));
            subscriptions.Add(OrderHelpers.SubscribeOnOrderChanges());
            return subscriptions;
        }

        private static void ReinitializeCultureSubscribe(CultureInfo culture = null, CultureInfo uiCulture = null)
        {
            // Only when both cultures are missing does it fall back to the host terminal settings;
            // otherwise the given values are applied as they are.
            if (culture == null && uiCulture == null)
            {
                var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
                culture = hostTerminalSettings.Culture;
                uiCulture = hostTerminalSettings.UICulture;
            }
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = uiCulture;
            // Setting the defaults as well as the current values makes threads started later use
            // the new cultures too.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }
    }
}

/*
 * Exercises the plug-in's services from their entry points. These are host events turned into EFR
 * audits by the subscriptions, EFR configuration, the offline queue the cache service holds while
 * EFR is unreachable and later replays, and the EFR address exchange between the main and other
 * terminals. Helper rules are covered too: result checks, NIF validation, money strings and order
 * sections. Tests that change the shared host's restaurant, terminal, culture, EFR address or
 * external operations restore them in finally blocks, since the static host and EFR server outlive
 * each test. Journal and log checks use marks taken before the action, so only later entries
 * count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reflection;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.LocalStorage;
using Brarovo.Front.Api.EfstaAt.Resources;
using Brarovo.Front.Api.EfstaAt.Subscriptions;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Efr;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.EfstaAt.Tests.TestHost;
using Terminal = Brarovo.Front.Api.Host.Terminal;

namespace Brarovo.Front.Api.EfstaAt.Tests
{
    /// <summary>
    /// The plug-in's services through its own entry points: the host subscriptions, the EFR calls, the
    /// offline queue and the EFR address exchange between terminals, and the rules they rest on.
    /// </summary>
    public sealed class ServiceTests
    {
        /// <summary>
        /// Service name under which the terminals' GetEfrAddress and SetEfrAddress external
        /// operations are keyed.
        /// </summary>
        private const string Sync = "EfstaService";
        /// <summary>
        /// Opened must stay the text form of OpenTime as it appears in audit descriptions, so
        /// change both together.
        /// </summary>
        private static readonly DateTime OpenTime = new DateTime(2024, 5, 17, 12, 30, 0);
        private const string Opened = "17-05-2024 12:30:00";

        /// <summary>
        /// xUnit creates a new instance per test, so Ensure runs before each one.
        /// </summary>
        public ServiceTests() => Ensure();

        #region Helpers

        /// <summary>
        /// Attaches the plug-in's subscriptions for the host's terminal settings. Disposing the
        /// result detaches them, as the About button test shows.
        /// </summary>
        private static IDisposable Subscribe() => Subscription.SubscriptionsList(PosHost.TerminalSettings);

        /// <summary>
        /// Copies under the lock because the services write log lines from background threads while
        /// tests read them.
        /// </summary>
        private static string[] LogLines() { lock (PosHost.LogLines) return PosHost.LogLines.ToArray(); }

        /// <summary>
        /// Looks only at lines written after the mark, so earlier tests' lines cannot satisfy a
        /// wait.
        /// </summary>
        private static bool Logged(int mark, string text) => LogLines().Skip(mark).Any(l => l.Contains(text));

        /// <summary>
        /// Projects a journalled audit and an expected event to the same tuple, so whole sequences
        /// compare in one Assert.Equal.
        /// </summary>
        private static (int, string, string, string, string) Row(JObject a) =>
            ((int)a["Code"], (string)a["Title"], (string)a["Dsc"], (string)a["Opr"], (string)a["OprN"]);

        private static (int, string, string, string, string) Row(AuditEvent e, string dsc, User user) => (e.Code, e.Title, dsc, user.Code, user.Name);

        /// <summary>
        /// Reads the configuration an EFR server holds for a registration number through its cfg
        /// endpoint; it is null when none is held.
        /// </summary>
        private static JToken Cfg(EfrServer efr, string rn)
        {
            using (var web = new WebClient())
                return JObject.Parse(web.DownloadString($"{efr.BaseUrl}cfg?RN={rn}"))["Configuration"];
        }

        /// <summary>
        /// Builds a new Restaurant so the original is never modified and can be restored. Only
        /// DepartmentCode and Currency can differ.
        /// </summary>
        private static Restaurant Copy(Restaurant r, string departmentCode = null, Currency currency = null) => new Restaurant
        {
            LegalName = r.LegalName, LegalAddress = r.LegalAddress, LegalAddressDetailed = r.LegalAddressDetailed, TaxId = r.TaxId,
            AccountingReasonCode = r.AccountingReasonCode, RegistrationNumber = r.RegistrationNumber,
            DepartmentCode = departmentCode ?? r.DepartmentCode, Currency = currency ?? r.Currency
        };

        /// <summary>Empties the offline queue, returning each entry as its type and, for an audit, its description.</summary>
        private static string[] DrainQueue()
        {
            var left = new List<string>();
            // Each pass re-reads the head after removing the previous one by its Index, so the
            // loop ends only when the queue is empty.
            for (var op = EfstaAtPlugin.DataStorage.TryGetFirstCachedOperation(); op != null; op = EfstaAtPlugin.DataStorage.TryGetFirstCachedOperation())
            {
                left.Add(op.OperationType == CachedOperationType.Audit ? (string)JObject.Parse(op.OperationData)["Dsc"] : op.OperationType.ToString());
                EfstaAtPlugin.DataStorage.RemoveCachedOperation(op.Index);
            }
            return left.ToArray();
        }

        /// <summary>
        /// Descriptions of the connection and sync audits that appear around a replay.
        /// </summary>
        private static readonly string Lost = AuditEvent.ConnectionLost.Description, Restored = AuditEvent.ConnectionRestored.Description,
            SyncStarted = AuditEvent.SyncStarted.Description, SyncEnded = AuditEvent.SyncEnded.Description;

        #endregion
        #region Jobs

        [Fact]
        public void HostEvents_ReachEfrAsAudits_WithCodeTitleDescriptionAndOperator()
        {
            var waiter = new User { Code = "9", Name = "Rui" };
            var order = new Order { Number = 41, OpenTime = OpenTime };
            var printed = new IOrderRootItem[] { new ProductItem { Product = new Product { Number = "11", Name = "Bica" } }, new ServiceItem { Product = new Product { Number = "C1", Name = "Couvert" } } };
            var nonPrinted = new IOrderRootItem[] { new CompoundItem { PrimaryComponent = new CompoundItemComponent { Product = new Product { Number = "31", Name = "Pizza" } } } };
            var sq = LastSq;

            // The events are raised only while subscribed, and the audits are expected in event
            // order.
            using (Subscribe())
            {
                // Switching from the waiter to the cashier logs the waiter out and the cashier in,
                // so two user changes give three user audits.
                PosHost.ChangeCurrentUser(waiter);
                PosHost.ChangeCurrentUser(Cashier);
                PosHost.OrderBillCancelled.OnNext((order, waiter));
                // Deleting an order and splitting it across cash registers are both audited as
                // OrderDeleted.
                PosHost.BeforeDeleteOrder.OnNext((order, waiter, TestHost.ViewManager));
                PosHost.OrderSplittedByCashRegisters.OnNext((order, new[] { Guid.NewGuid() }, waiter));
                // Printed and non-printed deletions give one OrderItemDeleted per item, and a
                // compound item is named by its primary component's product.
                PosHost.BeforeDeletePrintedItems.OnNext((order, printed, new IOrderModifierItem[0], new DeletionMethod { Name = "Waste" }, waiter, TestHost.ViewManager));
                PosHost.BeforeDeleteNonPrintedItems.OnNext((order, nonPrinted, new IOrderModifierItem[0], waiter, TestHost.ViewManager));
            }

            Assert.Equal(new[]
            {
                Row(AuditEvent.UserLogon, "User Rui Logged In", waiter),
                Row(AuditEvent.UserLogout, "User Rui Logged Out", waiter),
                Row(AuditEvent.UserLogon, "User Ana Logged In", Cashier),
                Row(AuditEvent.BillChequeCanceled, "Guest bill cancellation on order #41 created on " + Opened, waiter),
                Row(AuditEvent.OrderDeleted, $"Order #41 created on {Opened} deleted", waiter),
                Row(AuditEvent.OrderDeleted, $"Order #41 created on {Opened} deleted", waiter),
                Row(AuditEvent.OrderItemDeleted, "Item 11 Bica deleted from the order #41", waiter),
                Row(AuditEvent.OrderItemDeleted, "Item C1 Couvert deleted from the order #41", waiter),
                Row(AuditEvent.OrderItemDeleted, "Item 31 Pizza deleted from the order #41", waiter),
            }, Journal(sq, "Audit").Select(Row));
        }

        [Fact]
        public void WatchedRestaurantOrTerminalChange_ReconfiguresEfr_AndIsAudited_WithSeparatorFreeLocationAndTerminal()
        {
            var original = PosHost.Restaurant;
            var sq = LastSq;
            var subscriptions = Subscribe();
            try
            {
                // A currency-only change and switches to a terminal with another Id write no
                // audit.
                PosHost.ChangeRestaurant(Copy(original, currency: new Currency { FormatInfo = new CultureInfo("pt-PT").NumberFormat }));
                PosHost.ChangeTerminal(new Terminal { Name = "Bar" });
                PosHost.ChangeTerminal(PosHost.HostTerminal);
                Assert.Empty(Journal(sq, "Audit"));

                // The department code and a rename of the same terminal Id each reconfigure EFR.
                // Separators and spaces are dropped, turning PT_LX +02 into PTLX02 and Caixa-2 B
                // into Caixa2B.
                PosHost.ChangeRestaurant(Copy(original, "PT_LX +02"));
                PosHost.ChangeTerminal(new Terminal { Id = PosHost.HostTerminal.Id, Name = "Caixa-2 B" });

                Assert.Equal(new[] { ("PTLX02", "Terminal1"), ("PTLX02", "Caixa2B") },
                    Journal(sq, "Audit").Select(a => ((string)a["TL"], (string)a["TT"])));
                Assert.All(Journal(sq, "Audit"), a => Assert.Equal(AuditEvent.RestaurantPropertiesChanged.Code, (int)a["Code"]));
                var cfg = Cfg(EfrService, "def");
                Assert.Equal(("PTLX02", "Caixa2B"), ((string)cfg["Loc"]["TL"], (string)cfg["Trm"]["TT"]));
            }
            finally
            {
                PosHost.ChangeTerminal(PosHost.HostTerminal);
                PosHost.ChangeRestaurant(original);
                subscriptions.Dispose();
            }
            // Restoring the restaurant in finally sends the original location back to EFR.
            Assert.Equal("LX01", (string)Cfg(EfrService, "def")["Loc"]["TL"]);
        }

        [Fact]
        public void Configure_SendsCompanyStoreAndTerminal_ToTheRnThatEfrSelects()
        {
            var original = PosHost.Restaurant;
            // The later reads show this server keeping configurations under the
            // location-and-terminal RN and nothing under def.
            using (var efr = new EfrServer(EfrServer.FreePort(), rnTT: true))
            {
                efr.Start();
                ConfigService.UpdateEfrAddress("localhost", efr.Port, "test");
                var subscriptions = Subscribe();
                try
                {
                    // Configure sends the company, store and terminal under LX01_Terminal1.
                    EfstaAtService.Configure();
                    // A department code of separators only leaves no location: the RN is the terminal alone.
                    PosHost.ChangeRestaurant(Copy(original, " - "));
                }
                finally
                {
                    PosHost.ChangeRestaurant(original);
                    ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "tests");
                    subscriptions.Dispose();
                }

                // The software entry carries the config's LastAppVersion, so the expected text is
                // built from that value.
                var expected = JObject.Parse("{'Cmp':{'Nam':'Tasca do Largo, Lda.','Ctry':'PT','TaxId':'509442013'}," +
                    "'Loc':{'TL':'LX01','Adr':'Largo do Carmo 7','Zip':'1200-092','City':'Lisboa','FR_SIR':'1200-092'}," +
                    $"'Trm':{{'TT':'Terminal1','SW':'TalrodexPOS v. {ConfigService.Config.LastAppVersion}'}}}}");
                Assert.Equal(expected.ToString(Formatting.None), Cfg(efr, "LX01_Terminal1").ToString(Formatting.None));
                // After the department code becomes separators only, the configuration lands under
                // Terminal1 with no TL but the same company.
                Assert.Null(Cfg(efr, "Terminal1")["Loc"]["TL"]);
                Assert.Equal("Tasca do Largo, Lda.", (string)Cfg(efr, "Terminal1")["Cmp"]["Nam"]);
                Assert.Null(Cfg(efr, "def"));
            }
        }

        [Fact]
        public void Offline_QueuesBehindConnectionLost_RetryReplaysInOrder_AndADisposedServiceNoLongerRetries()
        {
            // The stale company name under def lets the end of the test show that the queued
            // Configure replaced it.
            var sq = LastSq;
            var mark = LogLines().Length;
            using (var web = new WebClient())
                web.UploadString(EfrService.BaseUrl + "cfg?RN=def", "{\"Configuration\":{\"Cmp\":{\"Nam\":\"stale\"},\"Loc\":{},\"Trm\":{}}}");
            NewCacheService();
            // Nothing listens on the free port, so every EFR call fails and the audits and the
            // configuration go into the offline queue.
            ConfigService.UpdateEfrAddress("localhost", EfrServer.FreePort(), "test");
            Stopwatch sinceFailedProbe;
            try
            {
                // The first failure puts a connection-lost audit ahead of this logon in the queue,
                // as the replay order at the end shows.
                EfstaAtService.RegisterAudit(AuditEvent.UserLogon, Cashier, Cashier.Name);
                EfstaAtService.Configure();
                EfstaAtService.RegisterAudit(AuditEvent.OrderDeleted, Cashier, 41, Opened);
                Assert.True(EfstaAtPlugin.DataStorage.ContainsCachedOperations());
                // The first service's retry is due first; a new service disposes it, finds the queue and probes at once.
                NewCacheService();
                WaitFor(() => Logged(mark, "CacheService.CheckConnectionAndResendCache. Schedule"), 5);
                sinceFailedProbe = Stopwatch.StartNew();
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leave later tests pointed at
                // the dead port.
                ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "tests");
            }
            // EFR answers again, but nothing overtakes the queue.
            EfstaAtService.RegisterAudit(AuditEvent.PrinterUnavailable);
            // The new audit waits behind the earlier entries instead of going straight to EFR, so
            // nothing is journalled yet.
            Assert.Empty(Journal(sq, "Audit"));

            WaitFor(() => AuditsAfter(sq).Contains(SyncEnded));
            // The replay comes only with the next scheduled check after the failed probe, between
            // 8 and 25 seconds later.
            Assert.InRange(sinceFailedProbe.Elapsed.TotalSeconds, 8, 25);
            Thread.Sleep(1000); // a retry of the disposed service would have come by now
            // Replay order: the restore and sync-start audits, then the queue from its head. That
            // is the connection-lost audit, the two audits and the printer audit; the
            // configuration between them is sent but not journalled. Sync end comes last.
            Assert.Equal(new[] { Restored, SyncStarted, Lost, "User Ana Logged In", $"Order #41 created on {Opened} deleted", "Printer is unavailable", SyncEnded },
                AuditsAfter(sq));
            Assert.Equal("Tasca do Largo, Lda.", (string)Cfg(EfrService, "def")["Cmp"]["Nam"]);
            Assert.False(EfstaAtPlugin.DataStorage.ContainsCachedOperations());
        }

        [Fact]
        public void QueueLeftFromEarlierRun_IsReplayedAtStart_AndAnEntryEfrRefusesStaysAtTheHead()
        {
            var sq = LastSq;
            var mark = LogLines().Length;
            // Three entries left as an earlier run would leave them: an audit, a configuration EFR
            // refuses, and another audit.
            EfstaAtPlugin.DataStorage.CacheOperation(Factory.CreateAudit(AuditEvent.OrderDeleted, Cashier, 51, Opened));
            EfstaAtPlugin.DataStorage.CacheOperation(new Configuration()); // no company, store or terminal: EFR refuses it
            EfstaAtPlugin.DataStorage.CacheOperation(Factory.CreateAudit(AuditEvent.OrderDeleted, Cashier, 52, Opened));
            string[] left;
            try
            {
                NewCacheService();
                // A ResendCache schedule means the replay stopped at an entry and waits to try
                // again.
                WaitFor(() => Logged(mark, "CacheService.ResendCache. Schedule"), 5);
            }
            finally
            {
                // The service is disposed before draining so it cannot resend while the queue is
                // read. A new one is made so later tests have a running service.
                EfstaAtPlugin.CacheService.Dispose();
                left = DrainQueue();
                NewCacheService();
            }

            // Only the audit ahead of the refused configuration reaches EFR. The configuration
            // stays at the head, followed by the remaining audit and a connection-lost audit added
            // at the tail.
            Assert.Equal(new[] { Restored, SyncStarted, $"Order #51 created on {Opened} deleted" }, AuditsAfter(sq));
            Assert.Equal(new[] { "Configuration", $"Order #52 created on {Opened} deleted", Lost }, left);
        }

        [Fact]
        public void MainTerminal_AnswersGetEfrAddress_AndSendsItsAddress_AtStartOnChangeAndToAChangedTerminal()
        {
            // gone has no SetEfrAddress handler, so every send to it fails with a warning. other
            // records each address it receives.
            var gone = new Terminal { Name = "Terminal 3" };
            var other = new Terminal { Name = "Terminal 2" };
            var received = new List<(string, int)>();
            var key = (other.Id, Sync, "SetEfrAddress");
            // The fake handler locks because sends arrive from background threads.
            PosHost.ExternalOperations[key] = (input, caller) => { lock (received) received.Add(((string, int))input); return Unit.Default; };
            PosHost.Group.Terminals.AddRange(new[] { gone, other });
            var mark = LogLines().Length;
            var live = ("localhost", EfrService.Port);
            var subscriptions = Subscribe();
            try
            {
                // The main terminal answers GetEfrAddress with its current address.
                Assert.Equal(live, PosHost.CallExternalOperation<Unit, (string host, int port)>(EfstaAtPlugin.ModuleId, Sync, "GetEfrAddress", Unit.Default, PosHost.HostTerminal));
                // A change to another terminal sends the address to that terminal only.
                PosHost.ChangeTerminal(other);
                PosHost.ChangeTerminal(PosHost.HostTerminal); // the main terminal itself is not sent to
                // the service attaches its address handler on the task pool
                var handler = typeof(ConfigService).GetField(nameof(ConfigService.EfrAddressChanged), BindingFlags.NonPublic | BindingFlags.Static);
                WaitFor(() => handler.GetValue(null) != null);
                // A new address goes to each other terminal: other receives it and gone produces a
                // warning.
                ConfigService.UpdateEfrAddress("efr.lan", 8081, "test");
                WaitFor(() => { lock (received) return received.Count == 3; });
                ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "tests");
                WaitFor(() => { lock (received) return received.Count == 4; });
            }
            finally
            {
                ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "tests");
                subscriptions.Dispose();
                PosHost.Group.Terminals.Remove(gone);
                PosHost.Group.Terminals.Remove(other);
                PosHost.ExternalOperations.Remove(key);
            }
            // other receives the address at subscription, on its terminal change, the new address
            // and the restored one. The three warnings come from subscription and the two address
            // changes, none from the terminal change.
            Assert.Equal(new[] { live, live, ("efr.lan", 8081), live }, received);
            var warnings = LogLines().Skip(mark).Where(l => l.Contains("WARN") && l.Contains("Couldn't send EFR address")).ToArray();
            Assert.Equal(3, warnings.Length);
            Assert.All(warnings, w => Assert.Contains("to the terminal Terminal 3", w));
        }

        [Fact]
        public void OtherTerminal_TakesTheMainTerminalsAddress_AcceptsSetEfrAddress_AndStartsWhenMainIsUnreachable()
        {
            var main = new Terminal { Name = "Main" };
            var key = (main.Id, Sync, "GetEfrAddress");
            var own = (PosHost.HostTerminal.Id, Sync, "SetEfrAddress");
            // Turns this terminal into a non-main one whose main terminal answers GetEfrAddress
            // through an external operation.
            PosHost.TerminalSettings.IsMainTerminal = false;
            PosHost.Group.MainTerminal = main;
            try
            {
                PosHost.ExternalOperations[key] = (input, caller) => ("efr.main", 9000);
                using (Subscribe())
                {
                    // Subscribing takes the main terminal's address, and a SetEfrAddress call then
                    // replaces it.
                    Assert.Equal(("efr.main", 9000), (ConfigService.Config.Host, ConfigService.Config.Port));
                    PosHost.CallExternalOperation<(string host, int port), Unit>(EfstaAtPlugin.ModuleId, Sync, "SetEfrAddress", ("efr.set", 9001), PosHost.HostTerminal);
                    Assert.Equal(("efr.set", 9001), (ConfigService.Config.Host, ConfigService.Config.Port));
                }
                // Disposing the subscriptions removes this terminal's SetEfrAddress handler.
                Assert.False(PosHost.ExternalOperations.ContainsKey(own));

                // With no handler on the main terminal, subscribing still registers this
                // terminal's handler, keeps the last address and logs the failure.
                PosHost.ExternalOperations.Remove(key);
                var mark = LogLines().Length;
                using (Subscribe())
                {
                    Assert.True(PosHost.ExternalOperations.ContainsKey(own));
                    Assert.Equal(("efr.set", 9001), (ConfigService.Config.Host, ConfigService.Config.Port));
                    Assert.True(Logged(mark, "Couldn't get EFR address from the terminal Main"));
                }
            }
            finally
            {
                ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "tests");
                PosHost.TerminalSettings.IsMainTerminal = true;
                PosHost.Group.MainTerminal = PosHost.HostTerminal;
                PosHost.ExternalOperations.Remove(key);
            }
        }

        [Fact]
        public void HostCulture_BecomesThePluginsCulture_AndGuestBillsResolveToTheEfstaPointOfSale()
        {
            // All four process-wide cultures and the host's settings are saved, since
            // ChangeCulture sets them for every later test.
            var saved = (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture, CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
            var host = (PosHost.TerminalSettings.Culture, PosHost.TerminalSettings.UICulture);
            var bar = new PointOfSale { Name = "Bar", CashRegister = new CashRegisterInfo { Name = "Bar", Number = 2 } };
            // Bar is inserted first, yet the resolver returns POS 1, so it does not simply take
            // the first point of sale in the list.
            PosHost.PointsOfSale.Insert(0, bar);
            var cashRegister = StartedCashRegister();
            try
            {
                using (Subscribe())
                {
                    PosHost.ChangeCulture(new CultureInfo("pt-PT"), new CultureInfo("de-AT"));
                    Assert.Equal(("pt-PT", "de-AT"), (CultureInfo.DefaultThreadCurrentCulture.Name, CultureInfo.DefaultThreadCurrentUICulture.Name));
                    Assert.Equal(("pt-PT", "de-AT"), (CultureInfo.CurrentCulture.Name, CultureInfo.CurrentUICulture.Name));
                    Assert.Equal("POS 1", PosHost.BillChequePosResolving.Resolve(new Order()).Name);
                }
                // Once the subscriptions are disposed, the resolver returns null.
                Assert.Null(PosHost.BillChequePosResolving.Resolve(new Order()));
            }
            finally
            {
                cashRegister.Stop();
                PosHost.PointsOfSale.Remove(bar);
                (PosHost.TerminalSettings.Culture, PosHost.TerminalSettings.UICulture) = host;
                (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture, CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = saved;
            }
        }

        [Fact]
        public void AboutButtonIsRegistered_AndSaftExportHoldsTheChosenDays()
        {
            using (Subscribe())
                Assert.Contains(PosHost.MenuButtons, b => b.Caption == EfstaAtResources.AboutMenuButtonText);
            Assert.DoesNotContain(PosHost.MenuButtons, b => b.Caption == EfstaAtResources.AboutMenuButtonText);

            EfstaAtService.RegisterAudit(AuditEvent.PrinterUnavailable);
            // LastSq right after the audit is that audit's sequence number, which names its entry
            // in the SAF-T zip as six digits.
            var sq = LastSq;
            var rn = EfstaAtService.GetEfrState().RN;
            using (var zip = new ZipArchive(new MemoryStream(EfstaAtService.GetSAFTReport(DateTime.Today, DateTime.Today, rn))))
            {
                var entry = zip.GetEntry($"{sq:D6}_Audit.json");
                Assert.NotNull(entry);
                using (var reader = new StreamReader(entry.Open()))
                    Assert.Equal("Printer is unavailable", (string)JObject.Parse(reader.ReadToEnd())["Request"]["Dsc"]);
            }
            // A range ending yesterday yields an empty archive.
            using (var zip = new ZipArchive(new MemoryStream(EfstaAtService.GetSAFTReport(DateTime.Today.AddYears(-1), DateTime.Today.AddDays(-1), rn))))
                Assert.Empty(zip.Entries);
        }

        #endregion
        #region Rules

        [Fact]
        public void CheckError_ThrowsOnAFailedResult_AndOnlyWarnsOnDiagnostics()
        {
            // A failed result throws its UserMessage, or EfrDataExchangeError when it has none. An
            // ErrorCode array is joined with a comma and a space.
            var refused = new Result { ResultCode = ResultCode.Error, ErrorCode = new JValue("E_CFG"), UserMessage = "Configuration refused" };
            Assert.Equal("Configuration refused", Assert.Throws<DeviceException>(() => EfstaAtService.CheckError(refused)).Message);
            Assert.Equal(EfstaAtResources.EfrDataExchangeError,
                Assert.Throws<DeviceException>(() => EfstaAtService.CheckError(new Result { ResultCode = ResultCode.Error })).Message);
            Assert.Equal("E1, E2", JsonConvert.DeserializeObject<Result>(@"{""RC"":1,""ErrorCode"":[""E1"",""E2""]}").ErrorCodeStr);

            var mark = LogLines().Length;
            // A successful result only warns, once per debug message, and an empty result writes
            // nothing.
            EfstaAtService.CheckError(new Result { DebugMessage = new List<string> { "Paper low" } });
            EfstaAtService.CheckError(new Result());
            Assert.Single(LogLines().Skip(mark), l => l.Contains("WARN") && l.Contains("Paper low"));
        }

        [Theory]
        [InlineData("509442013", true)]
        [InlineData("PT509442013", true)]   // only the digits count
        [InlineData("100000010", true)]     // a check value of 10 or 11 becomes 0
        [InlineData("509442014", false)]
        [InlineData("50944201", false)]
        [InlineData("012345679", false)]    // no NIF starts with 0
        [InlineData(null, false)]
        public void CheckTaxPayerNum_ChecksThePortugueseNifCheckDigit(string nif, bool valid) =>
            Assert.Equal(valid, nif.CheckTaxPayerNum());

        [Fact]
        public void MoneyAndQuantityStrings_IgnoreTheCulture_AndInvert()
        {
            var saved = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("pt-PT");
            try
            {
                // pt-PT uses a comma as decimal separator, yet these strings use a point. Money
                // has two decimals and quantity three, and both inverses flip the sign.
                Assert.Equal("1234.50", 1234.5m.ToMoneyString());
                Assert.Equal("-12.30", "12.3".InverseMoneyString());
                Assert.Equal("0.250", "-0.25".InverseQuantityString());
                Assert.Null(((string)null).InverseQuantityString());
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void OrderSection_IsTheGroupSectionHoldingItsFirstTable()
        {
            // Table 99 belongs to no group section. Only an order's first table counts, so the
            // stray order has no section even though its second table has one.
            var strayTable = new Table { Number = 99 };
            var seated = new Order();
            seated.Tables.AddRange(new[] { Section.Tables[0], strayTable });
            var stray = new Order();
            stray.Tables.AddRange(new[] { strayTable, Section.Tables[0] });

            Assert.Same(Section, seated.GetFirstSectionOrDefault());
            Assert.Null(stray.GetFirstSectionOrDefault());
        }

        #endregion
    }
}

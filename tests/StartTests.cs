using System;
using System.Linq;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.LocalStorage;
using Xunit;
using static Brarovo.Front.Api.EfstaAt.Tests.TestHost;

namespace Brarovo.Front.Api.EfstaAt.Tests
{
    /// <summary>The start (job 1) and the rules it rests on: the settings file and the local storage.</summary>
    public sealed class StartTests
    {
        public StartTests() => Ensure();

        [Fact]
        public void Start_AuditsNewVersions_MeetsRefusedLicence_AndShutsDown()
        {
            var sq = LastSq;
            // Ticks modulo 1000 makes a version that likely differs from the stored
            // LastAppVersion, so the start audits a new install; ticks ending in 437 give
            // "9.0.437".
            PosHost.ApplicationVersion = "9.0." + DateTime.Now.Ticks % 1000;

            PosHost.LoadPlugin(typeof(EfstaAtPlugin));

            // The refused licence leaves Plugin null, yet the start still journals the version
            // audit and then a stop audit, but no start audit.
            Assert.Null(PosHost.Plugin);
            Assert.Contains(PosHost.LogLines, l => l.Contains("WARN") && l.Contains("No licence for module 21069701"));
            var audits = AuditsAfter(sq);
            Assert.Contains("New app version installed " + PosHost.ApplicationVersion, audits);
            Assert.Equal("EFSTA Plugin Stopped", audits.Last());
            Assert.DoesNotContain("EFSTA Plugin Started", audits);
            Assert.Equal(PosHost.ApplicationVersion, ConfigService.Config.LastAppVersion);
            NewCacheService();
        }

        [Fact]
        public void CheckVersions_MajorChange_MinorChange_NoChange()
        {
            PosHost.ApplicationVersion = "20.1.0.0";
            ConfigService.CheckVersions();
            // The sequence is read after the 20.1 baseline, so only the later checks count.
            var sq = LastSq;

            PosHost.ApplicationVersion = "20.2.0.0";
            // From 20.1 to 20.2 is a minor change, and from 20.2 to 21.0 is a major one; the
            // repeated 21.0 check journals nothing, so exactly two codes come back, in that order.
            ConfigService.CheckVersions();
            PosHost.ApplicationVersion = "21.0.0.0";
            ConfigService.CheckVersions();
            ConfigService.CheckVersions();

            var codes = Journal(sq, "Audit").Select(a => (int)a["Code"]).ToArray();
            Assert.Equal(new[] { AuditEvent.AppMinorVersionChanged.Code, AuditEvent.AppMajorVersionChanged.Code }, codes);
        }

        [Fact]
        public void UpdateEfrAddress_SavesAndAnnouncesOnlyChanges()
        {
            var announced = 0;
            EventHandler<(string host, int port)> handler = (s, e) => announced++;
            ConfigService.EfrAddressChanged += handler;
            try
            {
                // Host and port are unchanged from those the shared setup wrote, so no event is
                // raised, although the reason text differs.
                ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "test");
                ConfigService.UpdateEfrAddress("efr.local", 1234, "test");
                Assert.Contains("<Host>efr.local</Host>", System.IO.File.ReadAllText(System.IO.Path.Combine(PosHost.DataStorageDirectoryPath, "Config.xml")));
            }
            finally
            {
                ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "test");
                ConfigService.EfrAddressChanged -= handler;
            }
            // The events come from the switch to efr.local and the switch back.
            Assert.Equal(2, announced);
        }

        [Fact]
        public void Storage_NewShiftInheritsCash_AndAddsDeltas()
        {
            var storage = EfstaAtPlugin.DataStorage;
            var last = storage.GetLastCashRegisterState().Session;
            var previous = storage.CreateOrUpdateCashRegisterState(last + 1, 100m, 40m);

            // The new session carries the previous cash but not its income, so 20 is added to the
            // cash while TotalIncome stays 20.
            var state = storage.CreateOrUpdateCashRegisterState(last + 2, 20m, 20m);

            Assert.Equal(previous.Cash + 20m, state.Cash);
            Assert.Equal(20m, state.TotalIncome);
            Assert.Equal(previous.Cash + 20m, storage.GetCashRegisterState(last + 2).Cash);
        }

        [Fact]
        public void Storage_APaymentTransactionIsCreatedWithoutPrepayments()
        {
            var orderId = Guid.NewGuid();
            EfstaAtPlugin.DataStorage.CreatePaymentTransaction(orderId, "{}");

            Assert.False(EfstaAtPlugin.DataStorage.HasPrePaymentTransactionInOrder(orderId));
        }

        [Fact]
        public void Storage_QueuedOperations_ComeBackInOrder_UntilRemoved()
        {
            // A new Storage rather than the plug-in's, so its queue starts empty.
            var storage = new Storage();
            Assert.False(storage.ContainsCachedOperations());
            storage.CacheOperation(Factory.CreateAudit(AuditEvent.ConnectionLost));
            storage.CacheOperation(Factory.CreateConfiguration());

            var first = storage.TryGetFirstCachedOperation();
            Assert.Equal(CachedOperationType.Audit, first.OperationType);
            // Reading the head does not dequeue it; only RemoveCachedOperation does.
            Assert.Equal(first.Index, storage.TryGetFirstCachedOperation().Index);
            storage.RemoveCachedOperation(first.Index);
            var second = storage.TryGetFirstCachedOperation();
            Assert.Equal(CachedOperationType.Configuration, second.OperationType);
            storage.RemoveCachedOperation(second.Index);

            Assert.Null(storage.TryGetFirstCachedOperation());
            Assert.Throws<NotSupportedException>(() => storage.CacheOperation("text"));
        }
    }
}

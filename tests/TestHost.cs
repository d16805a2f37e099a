/*
 * What all tests share: one stand-in host and one EFR stand-in on a free port for the whole run,
 * because the plug-in keeps its state in statics, as it does when the host loads it once. The
 * plug-in is pointed at the EFR stand-in through its own settings (ConfigService).
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.Host;
using Efr;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.EfstaAt.Tests
{
    internal static class TestHost
    {
        internal static readonly FrontHost PosHost;
        internal static readonly EfrServer EfrService;
        internal static readonly CashRegisterInfo CashRegisterInfo = new CashRegisterInfo { Name = "EFSTA", Number = 1 };
        internal static readonly User Cashier = new User { Code = "7", Name = "Ana" };
        internal static readonly ViewManager ViewManager = new ViewManager();
        internal static readonly RestaurantSection Section = new RestaurantSection { Name = "Hall" };

        static TestHost()
        {
            PosHost = new FrontHost(Path.Combine(Path.GetTempPath(), "efsta-at-tests-" + Guid.NewGuid().ToString("N")), "8.1.2.0")
            {
                LogOutput = null,
                Restaurant = new Restaurant
                {
                    LegalName = "Tasca do Largo, Lda.",
                    LegalAddress = "Largo do Carmo 7",
                    LegalAddressDetailed = new Address { Country = "PT", City = "Lisboa", ZipCode = "1200-092" },
                    TaxId = "509442013",
                    DepartmentCode = "LX-01",
                    RegistrationNumber = "1200-092"
                }
            };
            PosHost.CashRegisters.Add(CashRegisterInfo);
            PosHost.PointsOfSale.Add(new PointOfSale { Name = "POS 1", CashRegister = CashRegisterInfo });
            Section.Tables.Add(new Table { Number = 1 });
            PosHost.Group.Sections.Add(Section);
            PosHost.ChangeCurrentUser(Cashier);
            PosHost.Install();
            EfrService = new EfrServer(EfrServer.FreePort());
            EfrService.Start();
            ConnectPlugin();
        }

        /// <summary>
        /// Touches the plug-in's statics only once the host is installed: Mono runs a static
        /// initializer when it compiles the method that uses it.
        /// </summary>
        private static void ConnectPlugin()
        {
            ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "tests");
            EfstaAtPlugin.CacheService = new CacheService();
        }

        /// <summary>Called by each test class's constructor, so the host is set up before any test method is compiled.</summary>
        internal static void Ensure() { }

        /// <summary>Replaces the plug-in's offline queue service, as a new plug-in start does.</summary>
        internal static CacheService NewCacheService()
        {
            EfstaAtPlugin.CacheService?.Dispose();
            return EfstaAtPlugin.CacheService = new CacheService();
        }

        /// <summary>What EFR journaled after the given sequence number, of one kind (Tra, Audit, Void).</summary>
        internal static JObject[] Journal(int afterSq, string kind) =>
            EfrService.Entries().Where(e => (int)e["SQ"] > afterSq && (string)e["Kind"] == kind).Select(e => (JObject)e["Request"]).ToArray();

        internal static int LastSq => EfrService.Entries().Select(e => (int)e["SQ"]).DefaultIfEmpty(0).Max();

        internal static string[] AuditsAfter(int sq) => Journal(sq, "Audit").Select(a => (string)a["Dsc"]).ToArray();

        internal static void WaitFor(Func<bool> condition, int seconds = 25)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(100);
            Assert.True(condition(), "Condition not met in time.");
        }

        internal static CashRegisterSettings Settings(int port) => new CashRegisterSettings
        {
            DeviceId = CashRegisterInfo.Id,
            FactoryCode = EfstaAtFactory.CodeName,
            Settings =
            {
                new DeviceStringSetting { Name = "Host", Value = "localhost" },
                new DeviceNumberSetting { Name = "Port", Value = port }
            }
        };

        /// <summary>The cash register as the host creates and starts it, with an open shift.</summary>
        internal static CashRegister.EfstaAtCashRegister StartedCashRegister()
        {
            var cashRegister = (CashRegister.EfstaAtCashRegister)new EfstaAtFactory().Create(CashRegisterInfo.Id, Settings(EfrService.Port));
            cashRegister.Start();
            if (PosHost.TryGetCafeSessionByCashRegister(CashRegisterInfo) == null)
                PosHost.OpenCafeSession(CashRegisterInfo);
            return cashRegister;
        }

        internal static Product Product(string name, string number = "1") => new Product { Name = name, Number = number };

        internal static ProductItem Item(string name, decimal price, decimal amount = 1m, decimal? tax = 20m) =>
            new ProductItem { Product = Product(name), Price = price, Amount = amount, TaxPercent = tax };

        internal static Order NewOrder(params Data.Orders.IOrderRootItem[] items)
        {
            var order = new Order { Number = PosHost.Orders.Count + 1 };
            order.Tables.Add(Section.Tables[0]);
            order.Items.AddRange(items);
            PosHost.Orders[order.Id] = order;
            return order;
        }

        internal static ChequeTask Cheque(Order order, decimal cash, params ChequePayment[] cards)
        {
            var task = new ChequeTask
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                ResultSum = order.ResultSum,
                CashPayment = cash,
                CardPayments = cards.ToList(),
                TextAfterCheque = { Markup = new Document { Markup = new XElement("doc") } }
            };
            if (cash > 0)
                task.CashPayments.Add(new ChequePayment { Name = "Cash", Sum = cash });
            return task;
        }
    }
}

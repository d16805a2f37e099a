/*
 * Drives the fiscal cash register plug-in through its host-facing task methods. It checks what
 * reaches the EFR service's journal, the local data storage, the host's printers and the drawer
 * totals. Most tests start a register, take the journal's last sequence number as a mark, run one
 * task, then read only the entries written after that mark, so tests sharing one EFR server and
 * host stay apart. Order matters: a sale must be stored before its refund or bill payment can
 * reference it, and a refund removes the stored sale. Some tests read the receipt the factory
 * builds directly, with no EFR round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.EfstServices;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.LocalStorage;
using Brarovo.Front.Api.EfstaAt.Resources;
using Brarovo.Front.Api.Exceptions;
using AppliedDiscount = Brarovo.Front.Api.Host.AppliedDiscount;
using CompoundItem = Brarovo.Front.Api.Host.CompoundItem;
using CompoundItemComponent = Brarovo.Front.Api.Host.CompoundItemComponent;
using CompoundItemTemplate = Brarovo.Front.Api.Host.CompoundItemTemplate;
using ModifierItem = Brarovo.Front.Api.Host.ModifierItem;
using Order = Brarovo.Front.Api.Host.Order;
using Printer = Brarovo.Front.Api.Host.Printer;
using ServiceItem = Brarovo.Front.Api.Host.ServiceItem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.EfstaAt.Tests.TestHost;

namespace Brarovo.Front.Api.EfstaAt.Tests
{
    /// <summary>The EFSTA [AT] cash register's jobs, through the factory as the host creates it, and the cheque task processor.</summary>
    public sealed class CashRegisterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Ensure runs before every test in this
        /// class.
        /// </summary>
        public CashRegisterTests() => Ensure();

        /// <summary>
        /// Last register transaction journalled after the mark sq. Tests take LastSq just before
        /// the task, so this is the receipt that task produced.
        /// </summary>
        private static JObject LastTra(int sq) => Journal(sq, "Tra").Last();

        /// <summary>
        /// Text of each top-level element of the most recent markup the printer received, in order,
        /// so index 0 is the first printed line and Last() the footer.
        /// </summary>
        private static string[] Printed(Printer printer) => printer.Printed.Last().Markup.Elements().Select(e => (string)e).ToArray();

        /// <summary>
        /// Pays a one-item order through DoCheque with the cheque sum equal to the price, so refund
        /// and bill tests start from a stored sale; the price defaults to 12.5.
        /// </summary>
        private static Order PaidOrder(CashRegister.EfstaAtCashRegister cashRegister, decimal price = 12.5m)
        {
            var order = NewOrder(Item("Bacalhau", price));
            cashRegister.DoCheque(Cheque(order, price), ViewManager, null);
            return order;
        }

        #region Device

        [Fact]
        public void Factory_DefaultSettings_AndCreate()
        {
            var factory = new EfstaAtFactory();
            var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;

            // The defaults point at an EFR on localhost port 5618 and list the tax IDs A to G in
            // that order. Create hands back the single static Register rather than a new instance.
            Assert.Equal(("localhost", 5618), (settings.GetHost(), settings.GetPort()));
            Assert.Equal("ABCDEFG", string.Concat(settings.FiscalRegisterTaxItems.Select(t => t.TaxId)));
            Assert.Contains(settings.FiscalRegisterPaymentTypes, p => p.Id == "cash");
            var cashRegister = factory.Create(CashRegisterInfo.Id, Settings(EfrService.Port));
            Assert.Same(EfstaAtFactory.Register, cashRegister);
            Assert.Equal(CashRegisterInfo.Id, cashRegister.DeviceId);
            var parameters = cashRegister.GetCashRegisterDriverParameters();
            // The driver declares guest-bill support and zeroing cash on close, but no
            // cancellation.
            Assert.True(parameters.IsBillTaskSupported && parameters.ZeroCashOnClose && !parameters.IsCancellationSupported);
            Assert.Empty(cashRegister.GetQueryInfo().SupportedCommands);
            Assert.NotNull(cashRegister.GetCashRegisterStatus(new GetCashRegisterStatusTask()));
        }

        [Fact]
        public void DeviceLife_RefusesTasksBeforeStart_StartsStopsAndTakesNewSettings()
        {
            // Mark taken before the device starts, so the audits checked at the end are exactly
            // the start and stop events of this test.
            var sq = LastSq;
            var cashRegister = new EfstaAtFactory().Create(CashRegisterInfo.Id, Settings(EfrService.Port));
            // Any task before Start is refused with the not-initialised message.
            Assert.Equal(EfstaAtResources.DeviceNotInitedError,
                Assert.Throws<DeviceException>(() => cashRegister.DoOpenSession(new OpenSessionTask(), Cashier, ViewManager)).Message);

            cashRegister.Start();
            Assert.Equal(State.Running, cashRegister.GetDeviceInfo().State);
            Assert.Equal(EfstaAtResources.StatusRunning, cashRegister.GetDeviceInfo().Comment);
            Assert.Contains(PosHost.LogLines, l => l.Contains("TL                   LX01"));

            // A second EFR server on a free port shows that Setup with Autorun stores the new EFR
            // address and restarts the register against it: that server's journal holds only the
            // start audit.
            using (var otherEfr = new Efr.EfrServer(Efr.EfrServer.FreePort()))
            {
                otherEfr.Start();
                var settings = Settings(otherEfr.Port);
                settings.Autorun = true;
                cashRegister.Setup(settings);
                Assert.Equal(otherEfr.Port, ConfigService.Config.Port);
                Assert.Equal("EFSTA Fiscal Register Started", (string)otherEfr.Entries().Single()["Request"]["Dsc"]);
                // Setup back to the shared server with default settings leaves the register
                // stopped, as the next assertion shows, so it is started again before
                // RemoveDevice.
                cashRegister.Setup(Settings(EfrService.Port));
            }
            Assert.Equal(State.Stopped, cashRegister.GetDeviceInfo().State);
            cashRegister.Start();

            // RemoveDevice stops the register and leaves the offline queue empty.
            cashRegister.RemoveDevice();
            Assert.Equal(State.Stopped, cashRegister.GetDeviceInfo().State);
            Assert.Equal(EfstaAtResources.StatusStopped, cashRegister.GetDeviceInfo().Comment);
            Assert.False(EfstaAtPlugin.DataStorage.ContainsCachedOperations());
            // The register starts more than once against the shared server, so Distinct collapses
            // the repeated start audit.
            Assert.Equal(new[] { "EFSTA Fiscal Register Started", "EFSTA Fiscal Register Stopped" }, AuditsAfter(sq).Distinct());
        }

        [Fact]
        public void OpenSession_RegistersShiftStart()
        {
            var cashRegister = StartedCashRegister();
            var sq = LastSq;

            // Opening a session registers a transaction named Start of Shift carrying the
            // cashier's code and name.
            cashRegister.DoOpenSession(new OpenSessionTask(), Cashier, ViewManager);

            var start = LastTra(sq);
            Assert.Equal(("Start of Shift", "7", "Ana"), ((string)start["NF"], (string)start["Opr"], (string)start["OprN"]));
        }

        #endregion
        #region Sale

        [Fact]
        public void Sale_RegistersStoresPrintsCountsAndAnswersNumbers()
        {
            var cashRegister = StartedCashRegister();
            // Worked total: 4.00 soup + 1.00 modifier + 12.00 fish - 1.20 discount = 15.80. The
            // fish's ResultSum of 10.8 matches its discounted price.
            var soup = Item("Caldo verde", 4m, tax: 10m);
            // The modifier becomes its own position line right after its parent, in the same tax
            // group.
            soup.AssignedModifiers.Add(new ModifierItem { Product = Product("Chouriço"), Price = 1m, TaxPercent = 10m });
            var fish = Item("Bacalhau", 12m);
            fish.ResultSum = 10.8m;
            // The discount is keyed by the fish's Id and comes out as a separate Desconto line
            // with no tax group.
            var discount = new AppliedDiscount { DiscountSumByOrderItemId = { [fish.Id] = 1.2m } };
            var order = NewOrder(soup, fish);
            order.AppliedDiscounts.Add(discount);
            // 20 in cash and 5 by card against 15.80: the card keeps its 5, so the cash line is
            // cut to 10.80 and the change never reaches the receipt. Drawer cash rises by 10.80
            // and income by 15.80.
            var cheque = Cheque(order, 20m, new ChequePayment { Name = "Visa", Sum = 5m, PaymentRegisterId = "creditcard" });
            // Each Start/End section pair frames text placed after the receipt header and at the
            // footer: Mesa 1 prints as the second line and Obrigado as the last.
            cheque.TextAfterCheque.Markup.Markup.Add(
                new XElement("section", new XAttribute("name", "AdditionalToFiscalReceiptHeaderStart")), new XElement("left", "Mesa 1"),
                new XElement("section", new XAttribute("name", "AdditionalToFiscalReceiptHeaderEnd")),
                new XElement("section", new XAttribute("name", "AdditionalToFiscalReceiptFooterStart")), new XElement("left", "Obrigado"),
                new XElement("section", new XAttribute("name", "AdditionalToFiscalReceiptFooterEnd")));
            var before = cashRegister.GetCashRegisterData();
            var sq = LastSq;

            var result = cashRegister.DoCheque(cheque, ViewManager, null);

            var receipt = LastTra(sq);
            Assert.Equal("15.80", (string)receipt["T"]);
            // The 10% rate maps to group B, the rate Item gives the fish maps to group A, and the
            // discount line has an empty group.
            Assert.Equal(new[] { "Caldo verde 4.00 B", "Chouriço 1.00 B", "Bacalhau 12.00 A", "Desconto -1.20 " },
                receipt["PosA"].Select(p => $"{p["Dsc"]} {p["Amt"]} {p["TaxG"]}"));
            // Cash is reported under pay group NU, the card under its PaymentRegisterId.
            Assert.Equal(new[] { "NU 10.80", "creditcard 5.00" }, receipt["PayA"].Select(p => $"{p["PayG"]} {p["Amt"]}"));
            // The document number, sale number and signature handed to the host are the ones in
            // EFR's own response to the last Tra call.
            var response = (JObject)EfrService.Entries().Last(e => (string)e["Kind"] == "Tra")["Response"]["TraC"];
            Assert.Equal((int)response["Fis"]["DN"], result.DocumentNumber);
            Assert.Equal((int)response["SQ"], result.SaleNumber);
            Assert.Equal((string)response["Fis"]["Signature"], result.DocumentSign);
            // The stored payment transaction is what refunds of this order look up later.
            Assert.NotNull(EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.Id));
            var printed = Printed(PosHost.BillPrinter);
            Assert.Equal("Mesa 1", printed[1]);
            Assert.Equal("Obrigado", printed.Last());
            Assert.Contains(printed, l => l.Contains("TOTAL") && l.Contains("15.80"));
            Assert.Equal(before.CashSum + 10.8m, result.CashSum);
            Assert.Equal(before.TotalIncomeSum + 15.8m, result.TotalIncomeSum);
        }

        [Fact]
        public void Change_IsTakenFromTheFirstCashPaymentCoveringIt_ElseFromACardPayment()
        {
            // Order of 30 paid with two cash payments of 20: the change of 10 comes off the first,
            // which becomes 10.00 while the second stays 20.00. With no cash at all, the change of
            // 5 comes off the card, leaving 30.00.
            var order = NewOrder(Item("Polvo", 30m));
            var twoNotes = Cheque(order, 20m);
            twoNotes.CashPayments.Add(new ChequePayment { Name = "Cash", Sum = 20m });
            var byCard = Cheque(order, 0m, new ChequePayment { Name = "Visa", Sum = 35m, PaymentRegisterId = "creditcard" });

            // CreateOrderTransaction builds the transaction without calling EFR, so this test
            // needs no started register.
            Assert.Equal(new[] { "10.00", "20.00" }, Factory.CreateOrderTransaction(twoNotes, order).SimpleReceipt.Payments.Select(p => p.Amount));
            Assert.Equal("30.00", Factory.CreateOrderTransaction(byCard, order).SimpleReceipt.Payments.Single().Amount);
        }

        [Fact]
        public void PositionLines_FromCompoundAndServiceItems_SkipDeletedOnes()
        {
            // The compound's Lin line carries only the template name. The common modifier comes
            // before the two components, and each shows quantity 1.000 although the compound's
            // Amount is 2.
            var pizza = new CompoundItem
            {
                Template = new CompoundItemTemplate { Name = "Pizza half and half" },
                Amount = 2m,
                PrimaryComponent = new CompoundItemComponent { Product = Product("Margherita"), Price = 4m, Amount = 1m, TaxPercent = 10m },
                SecondaryComponent = new CompoundItemComponent { Product = Product("Funghi"), Price = 5m, Amount = 1m, TaxPercent = 10m },
                CommonModifiers = { new ModifierItem { Product = Product("Oregano"), Price = 0.5m, TaxPercent = 10m } }
            };
            var deleted = Item("Vinho", 9m);
            deleted.Deleted = true;
            // A null TaxPercent maps to group D, and the deleted wine is left out entirely.
            var order = NewOrder(pizza, new ServiceItem { Product = Product("Couvert"), Price = 2m, TaxPercent = null }, deleted);

            var receipt = Factory.CreateOrderTransaction(Cheque(order, order.ResultSum), order).SimpleReceipt;

            Assert.Equal(new[] { "Lin Pizza half and half   ", "Pos Oregano 0.50 1.000 B", "Pos Margherita 4.00 1.000 B", "Pos Funghi 5.00 1.000 B", "Pos Couvert 2.00  D" },
                receipt.Positions.Select(p => $"{p.Type} {p.Description} {p.Amount} {p.Quantity} {p.TaxGroup}"));
            // 11.50 = 0.50 + 4.00 + 5.00 + 2.00. PositionsCount counts the four Pos lines and not
            // the Lin line.
            Assert.Equal("11.50", receipt.Total);
            Assert.Equal(4, receipt.PositionsCount);
        }

        [Fact]
        public void Sale_Refusals_Surcharge_UnknownTaxRate_CardWithoutRegisterId_ClosedOrStaleShift()
        {
            var cashRegister = StartedCashRegister();
            var wine = Item("Vinho", 9m);
            var surcharged = NewOrder(wine);
            // A negative discount sum is a surcharge and is refused with SurchargesNotAllowed.
            surcharged.AppliedDiscounts.Add(new AppliedDiscount { DiscountSumByOrderItemId = { [wine.Id] = -1m } });
            Assert.Equal(EfstaAtResources.SurchargesNotAllowed,
                Assert.Throws<PaymentActionFailedException>(() => cashRegister.DoCheque(Cheque(surcharged, 10m), ViewManager, null)).Message);
            // 23% has no tax group in the settings used here, so building the receipt throws.
            var unknownRate = NewOrder(Item("Vinho", 9m, tax: 23m));
            Assert.Throws<InvalidOperationException>(() => cashRegister.DoCheque(Cheque(unknownRate, 9m), ViewManager, null));
            var byCard = NewOrder(Item("Vinho", 9m));
            // A card payment without PaymentRegisterId is refused.
            Assert.Throws<PaymentActionFailedException>(() => cashRegister.DoCheque(Cheque(byCard, 0m, new ChequePayment { Name = "Visa", Sum = 9m }), ViewManager, null));

            // Once the register's open cafe session is closed, cheques fail with the
            // closed-session message.
            var session = PosHost.CafeSessions.Last(s => s.CloseTime == null);
            PosHost.CloseCafeSession(session);
            Assert.Equal(EfstaAtResources.CafeSessionIsClosedError,
                Assert.Throws<DeviceException>(() => cashRegister.DoCheque(Cheque(byCard, 9m), ViewManager, null)).Message);
            // A session opened two days earlier is refused too. The test closes it so it does not
            // stay open for later tests.
            var stale = PosHost.OpenCafeSession(CashRegisterInfo, DateTime.Now.AddDays(-2));
            Assert.Throws<DeviceException>(() => cashRegister.DoCheque(Cheque(byCard, 9m), ViewManager, null));
            PosHost.CloseCafeSession(stale);
            // None of the refused cheques stored anything.
            Assert.Null(EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(byCard.Id));
        }

        [Fact]
        public void Prepayments_AreStoredTogether_AndTheFullPaymentCarriesThem()
        {
            var cashRegister = StartedCashRegister();
            var order = NewOrder(Item("Cataplana", 30m));
            // Each cheque carrying a PrepaymentIds entry is a prepayment, 10 and then 5. Both land
            // in one stored record's PrePayments JSON in the order paid.
            foreach (var sum in new[] { 10m, 5m })
            {
                var prepayment = Cheque(order, sum);
                prepayment.PrepaymentIds.Add(Guid.NewGuid());
                cashRegister.DoCheque(prepayment, ViewManager, null);
            }
            var prepayments = JsonConvert.DeserializeObject<List<Payment>>(EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.Id).PrePayments);
            Assert.Equal(new[] { "10.00", "5.00" }, prepayments.Select(p => p.Amount));
            var sq = LastSq;

            // The final payment registers the full 30.00 position followed by one Adv line per
            // prepayment with its sign inverted, so T = 30 - 10 - 5 = 15.00.
            cashRegister.DoCheque(Cheque(order, 15m), ViewManager, null);

            var receipt = LastTra(sq);
            Assert.Equal(new[] { "Pos 30.00", "Adv -10.00", "Adv -5.00" }, receipt["PosA"].Select(p => $"{(PositionType)(int)p["PTY"]} {p["Amt"]}"));
            Assert.Equal("15.00", (string)receipt["T"]);
        }

        #endregion
        #region Refund

        [Fact]
        public void Refund_AsksReason_RegistersInvertedSale_RemovesIt_AndLowersTotals()
        {
            var cashRegister = StartedCashRegister();
            var order = PaidOrder(cashRegister);
            // The stored sale is read so its fiscal number can be compared with the refund's
            // reference.
            var sale = JsonConvert.DeserializeObject<TransactionInfo>(EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.Id).TransactionInfo);
            var before = cashRegister.GetCashRegisterData();
            // Answers are queued in the order asked: a blank reason brings a yes/no question, and
            // yes asks for the reason again, which then receives the real text.
            ViewManager.KeyboardAnswers.Enqueue(" ");
            ViewManager.YesNoAnswers.Enqueue(true);
            ViewManager.KeyboardAnswers.Enqueue("Prato errado");
            var refund = Cheque(order, 12.5m);
            refund.IsRefund = true;
            var sq = LastSq;

            var result = cashRegister.DoCheque(refund, ViewManager, null);

            var receipt = LastTra(sq);
            // The refund is registered as an inverted sale: T = -12.50, RFN holds the sale's
            // fiscal number and Rsn the reason. The payment line uses pay group refund.
            Assert.Equal(("-12.50", sale.FiscalNumber, "Prato errado"), ((string)receipt["T"], (string)receipt["RFN"], (string)receipt["Rsn"]));
            Assert.Equal("refund", (string)receipt["PayA"][0]["PayG"]);
            // The stored sale is removed, and cash and income both fall by 12.50.
            Assert.Null(EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.Id));
            Assert.Equal(before.CashSum - 12.5m, result.CashSum);
            Assert.Equal(before.TotalIncomeSum - 12.5m, result.TotalIncomeSum);
        }

        [Fact]
        public void Refund_OfStornoOrder_FindsTheSale_AndGivingUpTheReasonCancels()
        {
            var cashRegister = StartedCashRegister();
            var sold = PaidOrder(cashRegister, 7m);
            // The storno order has its own items and points back at the paid order through
            // StornedOrderId. The refund finds the stored sale through that Id.
            var storno = NewOrder(new CompoundItem
            {
                Template = new CompoundItemTemplate { Name = "Half and half" },
                PrimaryComponent = new CompoundItemComponent { Product = Product("Bacalhau"), Price = 3.5m, TaxPercent = 20m },
                SecondaryComponent = new CompoundItemComponent { Product = Product("Polvo"), Price = 3.5m, TaxPercent = 20m }
            });
            storno.StornedOrderId = sold.Id;
            var refund = Cheque(storno, 7m);
            refund.IsRefund = true;
            // An empty reason followed by no at the yes/no question cancels the refund with
            // PaymentReturnCanceled, naming the storno order's number.
            ViewManager.KeyboardAnswers.Enqueue("");
            ViewManager.YesNoAnswers.Enqueue(false);
            Assert.Equal(string.Format(EfstaAtResources.PaymentReturnCanceled, storno.Number),
                Assert.Throws<DeviceException>(() => cashRegister.DoCheque(refund, ViewManager, null)).Message);

            var sq = LastSq;
            // Without a view manager the refund goes through. The compound's line has no amount,
            // and each 3.50 component is inverted.
            cashRegister.DoCheque(refund, null, null);
            var receipt = LastTra(sq);
            Assert.Equal("-7.00", (string)receipt["T"]);
            Assert.Equal(new[] { "", "-3.50", "-3.50" }, receipt["PosA"].Select(p => (string)p["Amt"] ?? ""));
        }

        [Fact]
        public void Refund_OfPastShiftOrder_IsBuiltFromItsStoredSale_AndRemovesIt()
        {
            var cashRegister = StartedCashRegister();
            var order = NewOrder(Item("Bacalhau", 12.5m), Item("Bacalhau", 10m));
            cashRegister.DoCheque(Cheque(order, 22.5m), ViewManager, null);
            // Removing the order from the host makes it a past-shift order. The refund finds it
            // through the custom data key PastOrderId_ plus the cheque's Id, which holds the
            // stored order's Id.
            PosHost.Orders.Remove(order.Id);
            var refund = Cheque(order, 22.5m);
            refund.OrderId = Guid.NewGuid();
            refund.IsRefund = true;
            PosHost.CustomData[$"PastOrderId_{refund.Id}"] = order.Id.ToString();
            // A sale line absent from the stored sale makes the refund throw, and the stored sale
            // is kept.
            refund.Sales.Add(new ChequeSale { Name = "Polvo", Amount = 1m, Sum = 22.5m });
            Assert.Throws<InvalidOperationException>(() => cashRegister.DoCheque(refund, null, null));
            Assert.NotNull(EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.Id));

            // With matching sales the refund is built from the stored sale: the two Bacalhau lines
            // of 12.50 and 10.00 merge into one position of -22.50 at quantity -2.000.
            refund.Sales = new List<ChequeSale> { new ChequeSale { Name = "Bacalhau", Amount = 1m, Sum = 12.5m }, new ChequeSale { Name = "Bacalhau", Amount = 1m, Sum = 10m } };
            var sq = LastSq;
            cashRegister.DoCheque(refund, null, null);

            Assert.Equal(new[] { "Bacalhau -22.50 -2.000" }, LastTra(sq)["PosA"].Select(p => $"{p["Dsc"]} {p["Amt"]} {p["Qty"]}"));
            Assert.Null(EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.Id));
        }

        [Fact]
        public void EfrRefusal_ReachesTheHostAsDeviceException_AndKeepsTheSale()
        {
            var cashRegister = StartedCashRegister();
            var order = PaidOrder(cashRegister);
            var refund = Cheque(order, 12.5m);
            refund.IsRefund = true;
            // A ResultSum of 99 against a stored sale of 12.50 makes EFR refuse the refund. The
            // refusal reaches the host as a DeviceException with the sum in its message, and the
            // stored sale stays.
            refund.ResultSum = 99m;

            var error = Assert.Throws<DeviceException>(() => cashRegister.DoCheque(refund, null, null));

            Assert.Contains("99.00", error.Message);
            Assert.NotNull(EfstaAtPlugin.DataStorage.TryGetPaymentTransaction(order.Id));
        }

        #endregion
        #region Guest bill, reports, cash

        [Fact]
        public void GuestBill_IsRegisteredStoredAndPrinted_ReferencedByThePayment_AndVoidedByItsRefund()
        {
            var cashRegister = StartedCashRegister();
            var order = NewOrder(Item("Polvo", 18m));
            var sq = LastSq;

            // The guest bill is registered as a transaction of 18.00, stored under the order's Id
            // and printed with its fiscal number.
            cashRegister.DoBillCheque(new BillTask { OrderId = order.Id }, ViewManager);

            var bill = JsonConvert.DeserializeObject<TransactionInfo>(EfstaAtPlugin.DataStorage.TryGetBillTransaction(order.Id).TransactionInfo);
            Assert.Equal("18.00", (string)LastTra(sq)["T"]);
            Assert.Contains(Printed(PosHost.BillPrinter), l => l.Contains(bill.FiscalNumber));
            // Paying the order references the bill: RFN is the bill's fiscal number, and
            // BillNumber is the number after the last '/' of that fiscal number.
            var payment = cashRegister.DoCheque(Cheque(order, 18m), ViewManager, null);
            Assert.Equal(bill.FiscalNumber, (string)LastTra(sq)["RFN"]);
            Assert.Equal(int.Parse(bill.FiscalNumber.Split('/').Last()), payment.BillNumber);

            // Refunding the bill registers exactly one Void and removes the stored bill. A second
            // bill refund finds nothing and is cancelled.
            cashRegister.DoBillCheque(new BillTask { OrderId = order.Id, IsRefund = true }, ViewManager);
            Assert.Single(Journal(sq, "Void"));
            Assert.Null(EfstaAtPlugin.DataStorage.TryGetBillTransaction(order.Id));
            Assert.Contains("no stored bill",
                Assert.Throws<OperationCanceledException>(() => cashRegister.DoBillCheque(new BillTask { OrderId = order.Id, IsRefund = true }, ViewManager)).Message);
        }

        [Fact]
        public void XAndZReports_AreRegisteredAndPrinted_ZAuditsTheShiftClosure()
        {
            var cashRegister = StartedCashRegister();
            var session = PosHost.TryGetCafeSessionByCashRegister(CashRegisterInfo);
            var sq = LastSq;

            // Each report is registered as a Tra whose NF is X or Z, and printed with the report's
            // name as its first line.
            cashRegister.DoXReport(new XReportTask(), Cashier, ViewManager);
            Assert.Equal("X_REPORT", Printed(PosHost.ReportPrinter)[0]);
            cashRegister.DoZReport(null, new ZReportTask(), Cashier, ViewManager);

            Assert.Equal(new[] { "X", "Z" }, Journal(sq, "Tra").Select(t => (string)t["NF"]));
            Assert.Equal("Z_REPORT", Printed(PosHost.ReportPrinter)[0]);
            var audit = Journal(sq, "Audit").Single();
            // The Z report also audits the cash shift closure, with the session's number and
            // opening time, under the cashier's name.
            Assert.Equal(($"Cash shift closure #{session.Number} opened at {session.OpenTime.ToCustomString()}", "Ana"), ((string)audit["Dsc"], (string)audit["OprN"]));

            PosHost.CloseCafeSession((Host.CafeSession)session);
            sq = LastSq;
            // Once the session is closed, a Z report is refused before anything is sent, so no Tra
            // follows the new mark.
            Assert.Equal(EfstaAtResources.CafeSessionIsClosedError,
                Assert.Throws<DeviceException>(() => cashRegister.DoZReport(null, new ZReportTask(), Cashier, ViewManager)).Message);
            Assert.Empty(Journal(sq, "Tra"));
        }

        [Fact]
        public void PayInAndOut_AreRegisteredPrintedAndChangeTheDrawerCash()
        {
            var cashRegister = StartedCashRegister();
            var before = cashRegister.GetCashRegisterData();
            var sq = LastSq;

            // 50 in and 20 out: the pay-in goes under pay group cash, the pay-out under atm as
            // -20.00. Drawer cash rises by 30, while income and the session number stay the same.
            cashRegister.DoPayIn(new PayInTask { Sum = 50m }, Cashier, ViewManager);
            var result = cashRegister.DoPayOut(new PayOutTask { Sum = 20m }, Cashier, ViewManager);

            Assert.Equal(new[] { "cash 50.00", "atm -20.00" }, Journal(sq, "Tra").Select(t => $"{t["PayA"][0]["PayG"]} {t["PayA"][0]["Amt"]}"));
            Assert.Contains(Printed(PosHost.BillPrinter), l => l.Contains("-20.00"));
            Assert.Equal(before.CashSum + 30m, result.CashSum);
            Assert.Equal(before.TotalIncomeSum, result.TotalIncomeSum);
            Assert.Equal(before.SessionNumber, result.SessionNumber);
        }

        [Fact]
        public void OpenDrawer_PulsesTheReceiptPrinter_AndAnUnavailablePrinterIsAudited()
        {
            var cashRegister = StartedCashRegister();
            // Opening the drawer sends a pulse element to the receipt printer rather than printed
            // text.
            cashRegister.OpenDrawer(Cashier, ViewManager);
            Assert.Equal("pulse", PosHost.ReceiptChequePrinter.Printed.Last().Markup.Name.LocalName);

            var sq = LastSq;
            // While the report printer is off, the X report does not fail; it is audited as
            // Printer is unavailable. Available is restored in finally because PosHost is shared
            // by all tests.
            PosHost.ReportPrinter.Available = false;
            try
            {
                cashRegister.DoXReport(new XReportTask(), Cashier, ViewManager);
            }
            finally
            {
                PosHost.ReportPrinter.Available = true;
            }
            Assert.Equal(new[] { "Printer is unavailable" }, AuditsAfter(sq));
        }

        #endregion
        #region Cheque task processor

        [Fact]
        public void ChequeTaskProcessor_RefusesAnInvalidNif_AndLetsOtherChequesThrough()
        {
            // Cheques without customer details pass, and a NIF with a country prefix and a space
            // passes. A wrong check digit is refused with InvalidNIF.
            var processor = EfstaAtChequeTaskProcessor.Instance;
            processor.BeforeDoCheque(new ChequeTask(), CashRegisterInfo, ViewManager);
            processor.BeforeDoCheque(new ChequeTask { CustomerDetailsInfo = new CustomerDetails { Code = "PT 509442013" } }, CashRegisterInfo, ViewManager);

            var error = Assert.Throws<PaymentActionFailedException>(() =>
                processor.BeforeDoCheque(new ChequeTask { CustomerDetailsInfo = new CustomerDetails { Code = "509442014" } }, CashRegisterInfo, ViewManager));
            Assert.Equal(EfstaAtResources.InvalidNIF, error.Message);
        }

        #endregion
    }
}

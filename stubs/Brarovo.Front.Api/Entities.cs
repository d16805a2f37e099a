/*
 * Stand-in for the host program's in-memory objects behind the data contracts: the restaurant,
 * terminals, cash registers, shifts, orders and their items, printers and the view manager. They
 * are plain data that the host stand-in (or a test) fills; sums are worked out as the host does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Host
{
    public sealed class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public sealed class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Number { get; set; }
        public string Name { get; set; }
        public string MeasuringUnitName { get; set; } = "pcs";
    }

    public sealed class CompoundItemTemplate : ICompoundItemTemplate { public string Name { get; set; } }

    public sealed class PaymentType : IPaymentType
    {
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    public sealed class Address : IAddress
    {
        public string Country { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
    }

    public sealed class Currency : ICurrency { public NumberFormatInfo FormatInfo { get; set; } = NumberFormatInfo.InvariantInfo; }

    public sealed class Restaurant : IRestaurant
    {
        public string LegalName { get; set; }
        public string LegalAddress { get; set; }
        public IAddress LegalAddressDetailed { get; set; }
        public string TaxId { get; set; }
        public string AccountingReasonCode { get; set; }
        public string DepartmentCode { get; set; }
        public string RegistrationNumber { get; set; }
        public ICurrency Currency { get; set; } = new Currency();
    }

    public sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public override bool Equals(object obj) => obj is ITerminal other && other.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public ITerminal MainTerminal { get; set; }
        public List<ITerminal> Terminals { get; } = new List<ITerminal>();
        public List<IRestaurantSection> Sections { get; } = new List<IRestaurantSection>();
    }

    public sealed class HostTerminalSettings : IHostTerminalSettings
    {
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        public CultureInfo UICulture { get; set; } = CultureInfo.InvariantCulture;
        public bool IsMainTerminal { get; set; } = true;
    }

    public sealed class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public int Number { get; set; }
    }

    public sealed class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public ICashRegisterInfo CashRegister { get; set; }
    }

    public sealed class CafeSession : ICafeSession
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public ICashRegisterInfo CashRegister { get; set; }
    }

    public sealed class Table : ITable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
    }

    public sealed class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<ITable> Tables { get; } = new List<ITable>();
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
        /// <summary>The printer that prints this section's guest bills and receipts.</summary>
        public IPrinterQueueRef BillPrinter { get; set; }
    }

    #region Order items

    /// <summary>Cost is price times amount unless set; the result sum is the cost less discounts unless set.</summary>
    public abstract class OrderItem : IOrderItem
    {
        private decimal? cost, resultSum;
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1m;
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        public decimal Cost { get => cost ?? Price * Amount; set => cost = value; }
        public decimal ResultSum { get => resultSum ?? Cost; set => resultSum = value; }
    }

    public sealed class ModifierItem : OrderItem, IOrderModifierItem { }

    public sealed class ProductItem : OrderItem, IOrderProductItem
    {
        public List<IOrderModifierItem> AssignedModifiers { get; } = new List<IOrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    public sealed class ServiceItem : OrderItem, IOrderServiceItem { public IProduct Service => Product; }

    public sealed class CompoundItemComponent : OrderItem, IOrderCompoundItemComponent
    {
        public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public sealed class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public ICompoundItemTemplate Template { get; set; }
        public decimal Amount { get; set; } = 1m;
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public List<IOrderModifierItem> CommonModifiers { get; } = new List<IOrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
        public decimal Cost => PrimaryComponent.Cost + (SecondaryComponent?.Cost ?? 0m);
        public decimal ResultSum => PrimaryComponent.ResultSum + (SecondaryComponent?.ResultSum ?? 0m);
        public decimal? TaxPercent => PrimaryComponent.TaxPercent;
    }

    public sealed class AppliedDiscount : IAppliedDiscountItem
    {
        /// <summary>Positive sums are discounts, negative ones surcharges.</summary>
        public Dictionary<Guid, decimal> DiscountSumByOrderItemId { get; } = new Dictionary<Guid, decimal>();
        IReadOnlyDictionary<Guid, decimal> IAppliedDiscountItem.DiscountSumByOrderItemId => DiscountSumByOrderItemId;
    }

    public sealed class Donation : IOrderDonationItem
    {
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
    }

    public sealed class DeletionMethod : IDeletionMethod { public string Name { get; set; } }

    #endregion

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public Guid? StornedOrderId { get; set; }
        public List<ITable> Tables { get; } = new List<ITable>();
        public List<IOrderRootItem> Items { get; } = new List<IOrderRootItem>();
        public List<IAppliedDiscountItem> AppliedDiscounts { get; } = new List<IAppliedDiscountItem>();
        public List<IOrderDonationItem> Donations { get; } = new List<IOrderDonationItem>();
        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        IReadOnlyList<IAppliedDiscountItem> IOrder.AppliedDiscounts => AppliedDiscounts;
        IReadOnlyList<IOrderDonationItem> IOrder.Donations => Donations;

        /// <summary>The result sums of the items that are not deleted, with their modifiers.</summary>
        public decimal ResultSum => Items.Where(i => !i.Deleted).Sum(ItemSum);

        private static decimal ItemSum(IOrderRootItem item)
        {
            decimal Modifiers(IEnumerable<IOrderModifierItem> m) => m.Where(x => !x.Deleted).Sum(x => x.ResultSum);
            switch (item)
            {
                case IOrderProductItem p: return p.ResultSum + Modifiers(p.AssignedModifiers);
                case IOrderCompoundItem c:
                    return c.ResultSum + Modifiers(c.CommonModifiers) + Modifiers(c.PrimaryComponent.Modifiers)
                           + (c.SecondaryComponent == null ? 0m : Modifiers(c.SecondaryComponent.Modifiers));
                default: return item.ResultSum;
            }
        }
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder { }

    /// <summary>A printer queue that keeps what it printed; an unavailable one refuses to print.</summary>
    public sealed class Printer : IPrinterQueueRef
    {
        public string Name { get; set; }
        public bool Available { get; set; } = true;
        public List<Document> Printed { get; } = new List<Document>();
    }

    /// <summary>Answers the plug-in's questions from queued answers; an empty queue, and the calendar, answer as a user who cancels.</summary>
    public sealed class ViewManager : IViewManager
    {
        public Queue<string> KeyboardAnswers { get; } = new Queue<string>();
        public Queue<bool> YesNoAnswers { get; } = new Queue<bool>();

        public string ShowKeyboard(string title, string initialText = "", bool isMultiline = false, int maxLength = 255) =>
            KeyboardAnswers.Count > 0 ? KeyboardAnswers.Dequeue() : null;

        public bool ShowYesNoPopup(string title, string message) => YesNoAnswers.Count > 0 && YesNoAnswers.Dequeue();

        public DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime? minDate = null) => null;

        public void ShowErrorPopup(string message) { }

        public void ChangeProgressBarMessage(string message) { }
    }
}

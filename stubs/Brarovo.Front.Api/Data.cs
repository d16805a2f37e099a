/*
 * Stand-in for the host program's data contracts (orders, organization, devices, tasks, results,
 * printing, security, UI), written from the plug-in's calls only. The in-memory objects that carry
 * them are in Entities.cs; tasks and results are plain data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser { Guid Id { get; } string Code { get; } string Name { get; } }
    public interface ICredentials { }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProduct { Guid Id { get; } string Number { get; } string Name { get; } string MeasuringUnitName { get; } }
    public interface ICompoundItemTemplate { string Name { get; } }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card }
    public interface IPaymentType { string Name { get; } PaymentTypeKind Kind { get; } }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IAddress { string Country { get; } string City { get; } string ZipCode { get; } }
    public interface ICurrency { NumberFormatInfo FormatInfo { get; } }

    public interface IRestaurant
    {
        string LegalName { get; }
        string LegalAddress { get; }
        IAddress LegalAddressDetailed { get; }
        string TaxId { get; }
        string AccountingReasonCode { get; }
        string DepartmentCode { get; }
        string RegistrationNumber { get; }
        ICurrency Currency { get; }
    }

    public interface ITerminal { Guid Id { get; } string Name { get; } }
    public interface ITerminalsGroup { Guid Id { get; } string Name { get; } ITerminal MainTerminal { get; } }
    public interface IHostTerminalSettings { CultureInfo Culture { get; } CultureInfo UICulture { get; } bool IsMainTerminal { get; } }
    public interface IPointOfSale { Guid Id { get; } string Name { get; } ICashRegisterInfo CashRegister { get; } }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface ITable { Guid Id { get; } int Number { get; } }
    public interface IRestaurantSection { Guid Id { get; } string Name { get; } IReadOnlyList<ITable> Tables { get; } }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public interface ICafeSession { int Number { get; } DateTime OpenTime { get; } ICashRegisterInfo CashRegister { get; } }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        decimal ResultSum { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IOrderDonationItem> Donations { get; }
        Guid? StornedOrderId { get; }
    }

    public interface IDeliveryOrder : IOrder { }

    public interface IOrderItem { Guid Id { get; } bool Deleted { get; } decimal Cost { get; } decimal ResultSum { get; } decimal? TaxPercent { get; } }
    public interface IOrderRootItem : IOrderItem { }

    public interface IOrderModifierItem : IOrderItem { IProduct Product { get; } decimal Amount { get; } decimal Price { get; } }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem { IProduct Service { get; } }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Cost { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        ICompoundItemTemplate Template { get; }
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IAppliedDiscountItem { IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; } }
    public interface IOrderDonationItem { decimal Sum { get; } IPaymentType Type { get; } }
    public interface IDeletionMethod { string Name { get; } }
}

namespace Brarovo.Front.Api.Data.Print
{
    public interface IPrinterQueueRef { string Name { get; } }

    public sealed class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IReceiptPrinter { }

    public interface IViewManager
    {
        string ShowKeyboard(string title, string initialText = "", bool isMultiline = false, int maxLength = 255);
        bool ShowYesNoPopup(string title, string message);
        DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime? minDate = null);
        void ShowErrorPopup(string message);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public enum State { Stopped, Starting, Running }

    public interface ICashRegisterInfo { Guid Id { get; } string Name { get; } int Number { get; } }

    public sealed class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
        public Guid? DeviceId { get; set; }
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
        public bool Autorun { get; set; }
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; } = new List<FiscalRegisterTaxItem>();
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; } = new List<FiscalRegisterPaymentType>();
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public enum DeviceNumberSettingKind { Number }

    public sealed class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public sealed class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
        public int MaxLength { get; set; }
    }

    public sealed class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public sealed class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string taxId, bool isEnabled, bool isDefault, decimal taxPercent, string taxName)
        {
            TaxId = taxId; IsEnabled = isEnabled; IsDefault = isDefault; TaxPercent = taxPercent; TaxName = taxName;
        }

        public string TaxId { get; }
        public bool IsEnabled { get; }
        public bool IsDefault { get; }
        public decimal TaxPercent { get; }
        public string TaxName { get; }
    }

    public sealed class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? sessionNumber)
        {
            CashSum = cashSum; TotalIncomeSum = totalIncomeSum; SessionNumber = sessionNumber;
        }

        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? sessionNumber, string serialNumber,
            int? documentNumber, int? billNumber, int? saleNumber, string documentSign, DateTime? documentDate, string fiscalNumber, string qrCode)
            : this(cashSum, totalIncomeSum, sessionNumber)
        {
            SerialNumber = serialNumber; DocumentNumber = documentNumber; BillNumber = billNumber; SaleNumber = saleNumber;
            DocumentSign = documentSign; DocumentDate = documentDate; FiscalNumber = fiscalNumber; QrCode = qrCode;
        }

        public decimal? CashSum { get; set; }
        public decimal? TotalIncomeSum { get; set; }
        public int? SessionNumber { get; set; }
        public string SerialNumber { get; set; }
        public int? DocumentNumber { get; set; }
        public int? BillNumber { get; set; }
        public int? SaleNumber { get; set; }
        public string DocumentSign { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string FiscalNumber { get; set; }
        public string QrCode { get; set; }
    }

    public sealed class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool PrintNonFiscalPrepayCheque { get; set; }
    }

    public sealed class CashRegisterStatus { }

    public sealed class SupportedCommand { public string Name { get; set; } }

    public sealed class QueryInfoResult
    {
        public QueryInfoResult(List<SupportedCommand> supportedCommands, bool isExtended)
        {
            SupportedCommands = supportedCommands; IsExtended = isExtended;
        }

        public List<SupportedCommand> SupportedCommands { get; }
        public bool IsExtended { get; }
    }

    public sealed class DirectIoResult { }
    public sealed class CheckFfd12MarkingResult { }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public sealed class ChequePayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
        public string PaymentRegisterId { get; set; }
    }

    public sealed class ChequeSale
    {
        public string Name { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
    }

    public sealed class CustomerDetails
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string FullAddressIndex { get; set; }
        public string FullAddressCity { get; set; }
        public string FullAddressCountry { get; set; }
    }

    public sealed class ChequeText
    {
        public Document Markup { get; set; }
    }

    public sealed class ChequeTask
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public bool IsRefund { get; set; }
        public decimal ResultSum { get; set; }
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CashPayments { get; set; } = new List<ChequePayment>();
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public CustomerDetails CustomerDetailsInfo { get; set; }
        public ChequeText TextAfterCheque { get; set; } = new ChequeText();
    }

    public sealed class BillTask
    {
        public Guid OrderId { get; set; }
        public bool IsRefund { get; set; }
    }

    public sealed class OpenSessionTask { }
    public sealed class XReportTask { }
    public sealed class ZReportTask { }
    public sealed class PayInTask { public decimal Sum { get; set; } }
    public sealed class PayOutTask { public decimal Sum { get; set; } }
    public sealed class PrintTextTask { public string Text { get; set; } }
    public sealed class DirectIoTask { }
    public sealed class CheckFfd12MarkingTask { }
    public sealed class CustomerDisplayTextTask { }
    public sealed class GetCashRegisterStatusTask { }
}

namespace Brarovo.Front.Api.Devices
{
    public interface IDeviceFactory
    {
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
    }

    public interface ICashRegisterFactory : IDeviceFactory
    {
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    public interface ICashRegister
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
        DeviceInfo GetDeviceInfo();

        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier);
        CashRegisterResult GetCashRegisterData();
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier);
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        bool IsDrawerOpened();
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
    }
}

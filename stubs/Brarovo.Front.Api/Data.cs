// Stand-in for the Brarovo Front host API: the data types that the plug-in reads and returns,
// with only the members that it uses.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Created,
        Updated
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }

    public sealed class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
        string TaxpayerId { get; }
        string AccountingReasonCode { get; }
    }

    public sealed class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string TaxpayerId { get; set; }
        public string AccountingReasonCode { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentStatus
    {
        Draft,
        Processed
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public abstract class PaymentItemAdditionalData
    {
    }

    public sealed class CreditPaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public Guid CounteragentUserId { get; set; }
    }

    public sealed class ExternalPaymentItemAdditionalData : PaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsPrepay { get; }
        bool IsFiscalizedExternally { get; }
        Guid? GuestId { get; }
        PaymentItemAdditionalData AdditionalData { get; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsFiscalizedExternally { get; set; }
        public Guid? GuestId { get; set; }
        public PaymentItemAdditionalData AdditionalData { get; set; }
    }

    public interface IPaymentTypeToFiscalRegisterPaymentTypeId
    {
        IPaymentType PaymentType { get; }
        string FiscalRegisterPaymentTypeId { get; }
    }

    public sealed class PaymentTypeToFiscalRegisterPaymentTypeId : IPaymentTypeToFiscalRegisterPaymentTypeId
    {
        public IPaymentType PaymentType { get; set; }
        public string FiscalRegisterPaymentTypeId { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public enum PaymentSplitMode
    {
        None,
        BySeats,
        UnitedByGuests,
        ByUsers,
        BySeparateReceipt
    }

    public interface ICafeSession
    {
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        DateTime? CloseTime { get; }
        IReadOnlyList<int> FiscalChequeNumbers { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
        public DateTime? CloseTime { get; set; }
        public IReadOnlyList<int> FiscalChequeNumbers { get; set; } = new List<int>();
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Number
    }

    /// <summary>What a dialog answers; a cancelled dialog answers null.</summary>
    public abstract class InputDialogResult
    {
    }

    public sealed class NumberInputDialogResult : InputDialogResult
    {
        public NumberInputDialogResult(decimal number) => Number = number;
        public decimal Number { get; }
    }

    public sealed class StringInputDialogResult : InputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }

    public sealed class CardInputDialogResult : InputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;
        public string Track2 { get; }
    }

    public sealed class BarcodeInputDialogResult : InputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) => Barcode = barcode;
        public string Barcode { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public enum State
    {
        Starting,
        Running,
        Stopping,
        Stopped
    }

    public sealed class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }

    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        IReadOnlyList<IPaymentTypeToFiscalRegisterPaymentTypeId> PaymentTypeToFiscalRegisterPaymentTypeIds { get; }
    }

    public sealed class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; }
        public IReadOnlyList<IPaymentTypeToFiscalRegisterPaymentTypeId> PaymentTypeToFiscalRegisterPaymentTypeIds { get; set; } = new List<IPaymentTypeToFiscalRegisterPaymentTypeId>();
    }

    public sealed class PointOfSale
    {
        public ICashRegisterInfo CashRegister { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public enum DeviceNumberSettingKind
    {
        Int32,
        Any
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public sealed class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal? MaxValue { get; set; }
        public decimal? MinValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public sealed class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
    }

    public sealed class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    public sealed class DeviceCustomEnumSetting : DeviceSetting
    {
    }

    public class DeviceSettings
    {
        public bool Autorun { get; set; }
    }

    public sealed class CashRegisterSettings : DeviceSettings
    {
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
        public DeviceNumberSetting Font0Width { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; }
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public sealed class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string taxId, bool isTaxable, bool isDefault, decimal taxPercent, string name)
        {
            TaxId = taxId;
            IsTaxable = isTaxable;
            IsDefault = isDefault;
            TaxPercent = taxPercent;
            Name = name;
        }

        public string TaxId { get; }
        public bool IsTaxable { get; }
        public bool IsDefault { get; }
        public decimal TaxPercent { get; }
        public string Name { get; }
    }

    public sealed class CashRegisterVatData : FiscalRegisterTaxItem
    {
        public CashRegisterVatData(string taxId, bool isTaxable, bool isDefault, decimal taxPercent, string name)
            : base(taxId, isTaxable, isDefault, taxPercent, name)
        {
        }

        public bool HaveTaxableSum { get; set; }
        public decimal TaxableSum { get; set; }
        public bool HaveTaxAmount { get; set; }
        public decimal TaxAmount { get; set; }
    }

    public sealed class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, decimal? totalReturnSum, string serialNumber, int? documentNumber, int? sessionNumber)
        {
            CashSum = cashSum;
            TotalIncomeSum = totalIncomeSum;
            TotalReturnSum = totalReturnSum;
            SerialNumber = serialNumber;
            DocumentNumber = documentNumber;
            SessionNumber = sessionNumber;
        }

        public decimal? CashSum { get; }
        public decimal? TotalIncomeSum { get; }
        public decimal? TotalReturnSum { get; }
        public string SerialNumber { get; }
        public int? DocumentNumber { get; }
        public int? SessionNumber { get; }
        public List<CashRegisterVatData> ChequeVatTotalizers { get; set; }
    }

    public sealed class CashRegisterStatus
    {
    }

    public sealed class SupportedCommand
    {
        public SupportedCommand(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }

    public sealed class QueryInfoResult
    {
        public List<SupportedCommand> SupportedCommands { get; set; }
        public bool CapQueryElectronicJournalByLastSession { get; set; }
    }

    public sealed class DirectIoResult
    {
        public DirectIoResult(Common.Document document, string message)
        {
            Document = document;
            Message = message;
        }

        public Common.Document Document { get; }
        public string Message { get; }
    }

    public sealed class CashRegisterDriverParameters
    {
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanPrintText { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
    }

    public sealed class CheckFfd12MarkingResult
    {
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public sealed class ChequeSale
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
        public decimal? Discount { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public string TaxId { get; set; }
        public decimal? Vat { get; set; }
        public bool IsTaxable { get; set; }
    }

    public sealed class ChequePayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
        public bool IsDefaultNonCash { get; set; }
        public string PaymentRegisterId { get; set; }
    }

    public sealed class ChequeTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public DateTime OperationTime { get; set; }
        public bool IsRefund { get; set; }
        public bool IsProductRefund { get; set; }
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public decimal ResultSum { get; set; }
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public XElement TextBeforeCheque { get; set; }
        public XElement TextAfterCheque { get; set; }
    }

    public sealed class ZReportTask
    {
    }

    public sealed class XReportTask
    {
    }

    public sealed class OpenSessionTask
    {
    }

    public sealed class PayInTask
    {
        public decimal Sum { get; set; }
    }

    public sealed class PayOutTask
    {
        public decimal Sum { get; set; }
    }

    public sealed class PrintTextTask
    {
        public Common.Document Document { get; set; }
    }

    public sealed class DirectIoTask
    {
        public SupportedCommand Command { get; set; }
    }

    public sealed class GetCashRegisterStatusTask
    {
    }

    public sealed class CheckFfd12MarkingTask
    {
    }

    public sealed class BillTask
    {
    }

    public sealed class CustomerDisplayTextTask
    {
        public string TopLeft { get; set; }
        public string BottomLeft { get; set; }
    }
}

// Stand-in for the Brarovo Front host API: devices, exceptions, screens and the view manager,
// with only the members that the plug-in uses.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public enum DeviceError
    {
        WrongSettings,
        WrongFiscalDocumentType,
        WrongPaymentTypeId,
        Cancelled
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }

        public DeviceException(DeviceError error, string message) : base(message) => Error = error;

        public DeviceException(long internalErrorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            InternalErrorCode = internalErrorCode;
        }

        public DeviceError? Error { get; }
        public long InternalErrorCode { get; }
    }

    public sealed class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public sealed class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }
}

namespace Brarovo.Front.Api.Devices
{
    public interface IOperationDataContext
    {
    }

    public interface ICashRegisterFactory
    {
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    /// <summary>The cash register as the host calls it.</summary>
    public interface ICashRegister
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier);
        CashRegisterResult GetCashRegisterData();
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier);
        CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task);
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        bool IsDrawerOpened();
        void CustomerDisplayText(CustomerDisplayTextTask task);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes types);
        InputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize,
            bool isPassword, bool enableCardSlider, bool enableBarcode, string hint, string placeholder);
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }

    /// <summary>
    /// Answers dialogs from <see cref="Answers"/>, queued by a caller in the order the dialogs come
    /// (an <see cref="InputDialogResult"/> for an input, an int for a chooser); nothing queued is a cancel.
    /// Records the popups it shows.
    /// </summary>
    public sealed class ViewManager : IViewManager
    {
        public Queue<object> Answers { get; } = new Queue<object>();
        public List<string> ErrorPopups { get; } = new List<string>();
        public List<string> DialogTitles { get; } = new List<string>();

        public void ShowErrorPopup(string message) => ErrorPopups.Add(message);

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes types) => Answer<InputDialogResult>(title, null);

        public InputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize,
            bool isPassword, bool enableCardSlider, bool enableBarcode, string hint, string placeholder) => Answer<InputDialogResult>(title, null);

        public int ShowChooserPopup(string title, IReadOnlyList<string> items) => Answer(title, -1);

        private T Answer<T>(string title, T cancelled)
        {
            DialogTitles.Add(title);
            return Answers.Count > 0 ? (T)Answers.Dequeue() : cancelled;
        }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
        IOrder Order { get; }
        PaymentSplitMode PaymentSplitMode { get; }
    }

    public sealed class OrderPayScreen : IOrderPayScreen
    {
        public IOrder Order { get; set; }
        public PaymentSplitMode PaymentSplitMode { get; set; }
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public sealed class PaymentSplitGuestInfo
    {
        public Guid? GuestId { get; set; }
        public bool IsEInvoice { get; set; }
    }

    public interface IPaymentScreenUpdatedContext
    {
        Guid OrderId { get; }
        IReadOnlyCollection<IPaymentItem> Payments { get; }
        PaymentSplitMode PaymentSplitMode { get; }
        Guid? PaymentSplitSelectedGuestId { get; }
        IReadOnlyList<PaymentSplitGuestInfo> PaymentSplitGuestInfos { get; }
    }

    public sealed class PaymentScreenUpdatedContext : IPaymentScreenUpdatedContext
    {
        public Guid OrderId { get; set; }
        public IReadOnlyCollection<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
        public PaymentSplitMode PaymentSplitMode { get; set; }
        public Guid? PaymentSplitSelectedGuestId { get; set; }
        public IReadOnlyList<PaymentSplitGuestInfo> PaymentSplitGuestInfos { get; set; } = new List<PaymentSplitGuestInfo>();
    }
}

// Stand-in for the Brarovo Front host API (namespace Brarovo.Front.Api), written from the plug-in's
// callers: only the members that the plug-in calls. It does the host's work plainly, in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>What the host hands to a plug-in. <see cref="Reset"/> gives a fresh host state.</summary>
    public static class PluginContext
    {
        public static Log Log { get; } = new Log();

        public static OperationService Operations { get; private set; } = new OperationService();

        public static Notifications Notifications { get; private set; } = new Notifications();

        public static Integration Integration { get; private set; } = new Integration();

        public static void Reset()
        {
            Log.Clear();
            Operations = new OperationService();
            Notifications = new Notifications();
            Integration = new Integration();
        }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Error(string message, Exception exception);
    }

    /// <summary>Keeps every line logged, and writes it to <see cref="Output"/> when one is set.</summary>
    public sealed class Log : ILog
    {
        private readonly List<string> entries = new List<string>();

        public TextWriter Output { get; set; }

        public IReadOnlyList<string> Entries
        {
            get { lock (entries) return entries.ToList(); }
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));

        internal void Clear()
        {
            lock (entries) entries.Clear();
        }

        private void Write(string level, string message)
        {
            var line = level + " " + message;
            lock (entries)
            {
                entries.Add(line);
                Output?.WriteLine(line);
            }
        }
    }

    public interface IOperationService
    {
    }

    public sealed class HostTerminalSettings
    {
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
    }

    public sealed class Printer
    {
        public string Name { get; set; }
    }

    /// <summary>A button that a plug-in added to the payment screen; <see cref="Press"/> is the host's click.</summary>
    public sealed class PaymentScreenButton
    {
        internal Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> Callback;

        public string Caption { get; internal set; }
        public bool IsChecked { get; internal set; }
        public bool IsVisible { get; internal set; }

        public void Press(IOrder order, IViewManager viewManager)
        {
            Callback((order, PluginContext.Operations, viewManager, (Guid.Empty, null, false, null)));
        }
    }

    /// <summary>The host's operations: keeps what a caller sets up and records what the plug-in does.</summary>
    public sealed class OperationService : IOperationService
    {
        public HostTerminalSettings TerminalSettings { get; } = new HostTerminalSettings();
        public List<CashRegisterInfo> CashRegisters { get; } = new List<CashRegisterInfo>();
        public List<User> Users { get; } = new List<User>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public Dictionary<Guid, string> PaymentSystemKeys { get; } = new Dictionary<Guid, string>();
        public List<IOrder> Orders { get; } = new List<IOrder>();
        public HashSet<Guid> OrdersWithVatInvoice { get; } = new HashSet<Guid>();
        public Printer ReportPrinter { get; set; } = new Printer { Name = "Report printer" };
        public List<(Printer printer, Document document)> Printed { get; } = new List<(Printer, Document)>();
        public List<string> WarningMessages { get; } = new List<string>();
        public Dictionary<Guid, PaymentScreenButton> PaymentScreenButtons { get; } = new Dictionary<Guid, PaymentScreenButton>();

        public HostTerminalSettings GetHostTerminalSettings() => TerminalSettings;

        /// <summary>The licence check: this stand-in has no licence server, so every licensed plug-in is refused.</summary>
        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            throw new LicenseRestrictionException($"No licence for the cash register '{factory.Description}': the plug-in is not allowed to start.");
        }

        public ICashRegisterInfo TryGetCashRegisterInfoById(Guid id) => CashRegisters.FirstOrDefault(c => c.Id == id);

        public IEnumerable<PointOfSale> GetHostTerminalPointsOfSale() => CashRegisters.Select(c => new PointOfSale { CashRegister = c });

        public IUser TryGetUserById(Guid id) => Users.FirstOrDefault(u => u.Id == id);

        public IEnumerable<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public string GetPaymentSystemKey(IPaymentType paymentType)
        {
            return PaymentSystemKeys.TryGetValue(paymentType.Id, out var key) ? key : null;
        }

        public IOrder TryGetOrderById(Guid id) => Orders.FirstOrDefault(o => o.Id == id);

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException($"Order {id} not found.");

        public bool IsOrderHasVatInvoice(Guid orderId) => OrdersWithVatInvoice.Contains(orderId);

        public Printer GetReportPrinter() => ReportPrinter;

        public Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister)
        {
            return new Document { Markup = new System.Xml.Linq.XElement("doc", new System.Xml.Linq.XElement("f0", reportId + " " + cashRegister.Id)) };
        }

        public bool Print(Printer printer, Document document, bool cut)
        {
            lock (Printed) Printed.Add((printer, document));
            return true;
        }

        public void AddWarningMessage(string message, string title) => WarningMessages.Add(title + ": " + message);

        public (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isVisible,
            Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> callback, string iconGeometry)
        {
            var id = Guid.NewGuid();
            PaymentScreenButtons[id] = new PaymentScreenButton { Caption = caption, IsChecked = isChecked, IsVisible = isVisible, Callback = callback };
            return (id, new ActionDisposable(() => PaymentScreenButtons.Remove(id)));
        }

        public void UpdatePaymentScreenButtonState(Guid buttonId, string caption, bool? isChecked, bool? isVisible, string iconGeometry)
        {
            if (!PaymentScreenButtons.TryGetValue(buttonId, out var button)) return;
            button.Caption = caption ?? button.Caption;
            button.IsChecked = isChecked ?? button.IsChecked;
            button.IsVisible = isVisible ?? button.IsVisible;
        }

        private sealed class ActionDisposable : IDisposable
        {
            private readonly Action action;
            public ActionDisposable(Action action) => this.action = action;
            public void Dispose() => action();
        }
    }

    /// <summary>The host's notifications; a caller raises one with OnNext.</summary>
    public sealed class Notifications
    {
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<(IPaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated { get; } = new Subject<(IPaymentScreenUpdatedContext, IViewManager)>();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public Subject<(IOrder order, IViewManager viewManager)> BeforeOrganizationDetailsEdited { get; } = new Subject<(IOrder, IViewManager)>();
        public Subject<(IPaymentItem paymentItem, IOrder order, IViewManager viewManager)> BeforePaymentAdded { get; } = new Subject<(IPaymentItem, IOrder, IViewManager)>();
        public Subject<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque { get; } =
            new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
    }

    public sealed class Integration
    {
        public string DataStorageDirectoryPath { get; set; }

        public string GetDataStorageDirectoryPath() => DataStorageDirectoryPath;
    }
}

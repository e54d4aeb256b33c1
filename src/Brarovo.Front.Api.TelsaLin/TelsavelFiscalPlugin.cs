/*
 * Ties the fiscal printer plugin to the host. It aligns thread cultures with the terminal,
 * registers the cash register factory, and subscribes to screen, payment, order and cheque
 * notifications. Most handlers first resolve the payment-type mappings of the current device and
 * do nothing when there is no device instance or no register info. The validation handlers show an
 * error popup and then throw OperationCanceledException, while lottery-related events are
 * forwarded to TelsavelLottery. Every subscription is kept on a stack and released in reverse
 * order on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TelsaLin.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.TelsaLin
{
    [PluginLicenseModuleId(21038801)]
    public class TelsavelFiscalPlugin : IFrontPlugin
    {
        /// <summary>
        /// These are public const values, so they are compiled into any assembly that references
        /// them, and changing one means rebuilding those assemblies too.
        /// </summary>
        public const string QSavePaymentKeyName = "QSavePayment";
        public const string MealVoucherPaymentKeyName = "MealVoucherPayment";
        public const string ArgenteaEVoucherPaymentKeyName = "ArgenteaEVoucher";
        public const string ArgenteaVoucherPaymentKeyName = "ArgenteaVoucher";

        /// <summary>
        /// Holds the factory registration and each notification subscription; Dispose pops them so
        /// the last one made is released first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public TelsavelFiscalPlugin()
        {
            var hostCultureInfo = PluginContext.Operations.GetHostTerminalSettings().Culture;
            // The terminal culture is applied to this thread and set as the default for threads
            // created later, so formatting and resources follow the terminal.
            Thread.CurrentThread.CurrentUICulture = hostCultureInfo;
            Thread.CurrentThread.CurrentCulture = hostCultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = hostCultureInfo;
            CultureInfo.DefaultThreadCurrentCulture = hostCultureInfo;

            TelsavelFactory factory = new TelsavelFactory();
            try
            {
                subscriptions.Push(PluginContext.Operations.RegisterCashRegisterFactory(factory));
            }
            catch (LicenseRestrictionException exc)
            {
                PluginContext.Log.Warn(exc.Message);
                // On a licence or registration failure the constructor returns before subscribing
                // to anything, leaving the stack empty and the plugin inert.
                return;
            }
            catch (PaymentSystemRegistrationException exc)
            {
                PluginContext.Log.WarnFormat("TELSAVEL Italy factory: '{0}' wasn't registered. Reason: {1}", factory.Description, exc.Message);
                return;
            }
            PluginContext.Log.InfoFormat("TELSAVEL Italy factory: '{0}' was successfully registered on server.", factory.Description);

            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChange));
            subscriptions.Push(TelsavelLottery.AddLotteryToggleButton());
            subscriptions.Push(PluginContext.Notifications.PaymentScreenUpdated.Subscribe(PaymentScreenUpdated));
            subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(OrderChanged));
            subscriptions.Push(PluginContext.Notifications.BeforeOrganizationDetailsEdited.Subscribe(BeforeOrganizationDetailsEdited));
            subscriptions.Push(PluginContext.Notifications.BeforePaymentAdded.Subscribe(BeforePaymentAdded));
            subscriptions.Push(PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque));
        }

        /// <summary>
        /// Runs the counteragent check only when device mappings exist; the
        /// OperationCanceledException the check may throw is not caught here and reaches the
        /// notifier.
        /// </summary>
        private void BeforePaymentAdded((IPaymentItem paymentItem, IOrder order, IViewManager ViewManager) obj)
        {
            var mappings = TelsavelEcr.Instance == null ? null : PluginContext.Operations.TryGetCashRegisterInfoById(TelsavelEcr.Instance.DeviceId)?.PaymentTypeToFiscalRegisterPaymentTypeIds;
            if (mappings == null) return;

            CheckPaymentCounteragent(obj.paymentItem, mappings, obj.ViewManager);
        }

        /// <summary>
        /// Before a cheque is printed, rebuilds the lottery state's per-guest copies of prepaid
        /// voucher custom data and credit payment data from the order's current payments. Nothing
        /// happens when the order has no lottery state or no device mappings.
        /// </summary>
        private void BeforeDoCheque((IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operationService, IViewManager viewManager) obj)
        {
            var lottoState = TelsavelLottery.GetOrderLotteryState(obj.order.Id, false);
            if (lottoState == null) return;

            var mappings = TelsavelEcr.Instance == null ? null : PluginContext.Operations.TryGetCashRegisterInfoById(TelsavelEcr.Instance.DeviceId)?.PaymentTypeToFiscalRegisterPaymentTypeIds;
            if (mappings == null) return;

            bool IsVoucher(IPaymentItem p)
            {
                return TelsavelEcr.IsVoucherPayment(p, mappings);
            }

            bool IsCredit(IPaymentItem p)
            {
                return TelsavelEcr.IsCreditPayment(p, mappings);
            }

            var mealVoucherItems = obj.payments.Where(IsVoucher).ToList();

            Dictionary<Guid, string> customData;
            Dictionary<Guid, CreditPaymentItemAdditionalData> creditData;

            // Only the selected guest's maps are cleared; entries stored earlier for other guests
            // stay as they were.
            if (lottoState.SelectedGuestId != null && lottoState.CustomDataByGuest.TryGetValue(lottoState.SelectedGuestId.Value, out customData))
                customData.Clear();
            if (lottoState.SelectedGuestId != null && lottoState.CreditPaymentDataByGuest.TryGetValue(lottoState.SelectedGuestId.Value, out creditData))
                creditData.Clear();

            foreach (var p in mealVoucherItems)
            {
                // Keeps only prepaid voucher payments that are tied to a guest and carry non-empty
                // custom data, stored as guest id, then payment id, to custom data; for example,
                // two such payments of one guest give one inner map with two entries.
                if (p.IsPrepay && p.GuestId != null && p.AdditionalData is ExternalPaymentItemAdditionalData ed && !string.IsNullOrEmpty(ed.CustomData))
                {
                    if (!lottoState.CustomDataByGuest.ContainsKey(p.GuestId.Value)) lottoState.CustomDataByGuest[p.GuestId.Value] = new Dictionary<Guid, string>();
                    lottoState.CustomDataByGuest[p.GuestId.Value][p.Id] = ed.CustomData;
                }
            }

            var credItems = obj.payments.Where(IsCredit).ToList();
            foreach (var p in credItems)
            {
                // Credit payments follow the same rule, but the credit additional data object
                // itself is stored instead of a string.
                if (p.IsPrepay && p.GuestId != null && p.AdditionalData is CreditPaymentItemAdditionalData cd)
                {
                    if (!lottoState.CreditPaymentDataByGuest.ContainsKey(p.GuestId.Value)) lottoState.CreditPaymentDataByGuest[p.GuestId.Value] = new Dictionary<Guid, CreditPaymentItemAdditionalData>();
                    lottoState.CreditPaymentDataByGuest[p.GuestId.Value][p.Id] = cd;
                }
            }
        }

        /// <summary>
        /// Blocks editing organization details while the order holds any payment whose type is
        /// mapped to MultiUseRegister, naming the offending types in the popup and in the
        /// cancellation.
        /// </summary>
        private void BeforeOrganizationDetailsEdited((IOrder order, IViewManager ViewManager) arg)
        {
            PluginContext.Log.Info($"BeforeOrganizationDetailsEdited number={arg.order.Number}");
            string message = null;
            try
            {
                var mappings = TelsavelEcr.Instance == null ? null : PluginContext.Operations.TryGetCashRegisterInfoById(TelsavelEcr.Instance.DeviceId)?.PaymentTypeToFiscalRegisterPaymentTypeIds;
                if (mappings == null) return;

                var incompatiblePayments = arg.order.Payments.Where(p =>
                    {
                        return mappings.Any(m => m.FiscalRegisterPaymentTypeId == TelsavelEcr.MultiUseRegister && m.PaymentType.Id == p.Type.Id);
                    })
                    .ToList();
                if (incompatiblePayments.Count > 0)
                {
                    if (incompatiblePayments.Count == 1)
                    {
                        message = string.Format(Resources.TelsavelResources.IncompatiblePaymentType, incompatiblePayments.First().Type.Name);
                    }
                    else
                    {
                        // Quotes and joins the names, so types Cash and Card yield "Cash", "Card";
                        // Aggregate cannot fail here because this branch has at least two items.
                        var names = incompatiblePayments.Select(p => "\"" + p.Type.Name + "\"").Aggregate((n1, n2) => n1 + ", " + n2);
                        message = string.Format(Resources.TelsavelResources.IncompatiblePaymentTypes, names);
                    }
                    arg.ViewManager.ShowErrorPopup(message);
                }
            }
            catch (Exception e)
            {
                // Any error is logged by its message only, and the edit then proceeds without
                // cancelling.
                PluginContext.Log.Error("BeforeOrganizationDetailsEdited error " + e.Message);
                return;
            }

            // The cancellation is thrown after the try block so that the catch above does not
            // swallow it.
            if (!string.IsNullOrEmpty(message))
                throw new OperationCanceledException(message);
        }

        private static void PaymentScreenUpdated((IPaymentScreenUpdatedContext context, IViewManager viewManager) state)
        {
            // The mappings may be null here and are passed on as they are.
            var mappings = TelsavelEcr.Instance == null ? null : PluginContext.Operations.TryGetCashRegisterInfoById(TelsavelEcr.Instance.DeviceId)?.PaymentTypeToFiscalRegisterPaymentTypeIds;
            // Guests without an id are skipped; ToDictionary throws ArgumentException if two infos
            // share a guest id.
            var eInvoiceByGuestId = state.context.PaymentSplitGuestInfos.Where(i => i.GuestId.HasValue).ToDictionary(i => i.GuestId.Value, i => i.IsEInvoice);
            TelsavelLottery.PaymentScreenUpdated(state.context.OrderId, state.context.Payments, state.context.PaymentSplitMode, null, state.viewManager, mappings, state.context.PaymentSplitSelectedGuestId, eInvoiceByGuestId);
        }

        /// <summary>
        /// Warns and cancels when a draft credit payment names a counteragent that has neither a
        /// taxpayer id nor an accounting reason code. A non-credit payment, a non-draft one,
        /// missing credit data or an unknown user ends the check without cancelling.
        /// </summary>
        private static void CheckPaymentCounteragent(IPaymentItem paymentItem, IReadOnlyList<IPaymentTypeToFiscalRegisterPaymentTypeId> mappings, IViewManager vm)
        {
            if (paymentItem == null) return;
            PluginContext.Log.Info($"CheckPaymentCounteragent paymentItem.id={paymentItem.Id}");
            string message = null;
            try
            {
                var isCreditPayment = TelsavelEcr.IsCreditPayment(paymentItem, mappings);
                if (!isCreditPayment) return;

                if (paymentItem.Status != PaymentStatus.Draft)
                {
                    PluginContext.Log.Warn($"Checking payment {paymentItem.Id}, paymentItem.Status == {paymentItem.Status}");
                    return;
                }
                var ad = paymentItem.AdditionalData as CreditPaymentItemAdditionalData;
                if (ad == null)
                {
                    PluginContext.Log.Warn($"Checking payment {paymentItem.Id}, additionalData == null");
                    return;
                }
                // контрагент может быть удалён с сервера
                var user = PluginContext.Operations.TryGetUserById(ad.CounteragentUserId);
                if (user == null)
                {
                    PluginContext.Log.Warn($"Checking payment {paymentItem.Id}, user == null");
                    return;
                }
                if (string.IsNullOrEmpty(user.TaxpayerId) && string.IsNullOrEmpty(user.AccountingReasonCode))
                {
                    message = string.Format(Resources.TelsavelResources.PaymentItemTaxIdWarning, user.Name, paymentItem.Type.Name);
                    vm.ShowErrorPopup(message);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error on checking payment {paymentItem.Id}", e);
                return;
            }

            // This is thrown outside the try for the same reason, so only a failed tax-id check
            // cancels, never an unexpected error.
            if (!string.IsNullOrEmpty(message))
                throw new OperationCanceledException(message);
        }

        void OrderChanged(EntityChangedEventArgs<IOrder> orderChangedEvent)
        {
            // Only updates that leave the order Closed or Deleted release its lottery state;
            // creations and other statuses are ignored.
            if (orderChangedEvent.EventType == EntityEventType.Updated)
            {
                if (orderChangedEvent.Entity.Status == OrderStatus.Closed || orderChangedEvent.Entity.Status == OrderStatus.Deleted)
                {
                    TelsavelLottery.OrderClosedOrDeleted(orderChangedEvent.Entity.Id);
                }
            }
        }

        private static void ScreenChange(IScreen screen)
        {
            // Any screen other than the pay screen counts as leaving it, so the lottery is
            // notified on every screen change.
            if (screen is IOrderPayScreen ops)
                TelsavelLottery.EnterPaymentScreen(ops.Order.Id, ops.PaymentSplitMode);
            else
                TelsavelLottery.LeavePaymentScreen();
        }

        public void Dispose()
        {
            // Remoting errors from a subscription are ignored so the remaining ones still get
            // disposed; any other exception stops the loop and propagates.
            while (subscriptions.Any())
            {
                var item = subscriptions.Pop();
                try
                {
                    item.Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException) { }
            }
            PluginContext.Log.Info("TelsavelFiscalPlugin stopped");
        }
    }
}

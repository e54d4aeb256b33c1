/*
 * Keeps per-order lottery state and drives one toggle button on the payment screen from it.
 * EnterPaymentScreen and PaymentScreenUpdated work out whether the order or selected guest
 * qualifies for a lottery code, whether an e-invoice applies and which split mode is active, store
 * this in a static dictionary keyed by order id, then call InvalidateButton to set the button's
 * caption and on/visible flags. A button click asks for a code and stores it for the whole order
 * or for the selected guest. GetLotteryCodeForOrder reads the code back. AddLotteryToggleButton
 * must run before InvalidateButton so that buttonId is set.
 */
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.TelsaLin.Resources;

namespace Brarovo.Front.Api.TelsaLin {
	public static class TelsavelLottery {
		 /// <summary>
		 /// Shared by every member of the class, with no locking in this code. Entries are created
		 /// lazily by GetOrderLotteryState and removed only by OrderClosedOrDeleted.
		 /// </summary>
		 static readonly Dictionary<Guid, OrderLotteryState> OrderLotteryStates = new Dictionary<Guid, OrderLotteryState>();
		/// <summary>
		/// Set by AddLotteryToggleButton and used by InvalidateButton. It stays default(Guid) until
		/// the button is added.
		/// </summary>
		static Guid buttonId;
		/// <summary>
		/// LotteryCode is used when the split mode is None. LotteryCodesByGuest holds one code per
		/// guest id in the BySeats and UnitedByGuests modes. The other flags are recomputed by
		/// EnterPaymentScreen and PaymentScreenUpdated.
		/// </summary>
		internal sealed class OrderLotteryState {
			public bool HasPaymentForLottery { get; set; }
			public bool HasEInvoice { get; set; }
			public PaymentSplitMode PaymentSplitMode { get; set; }
			public string LotteryCode { get; set; }
			public bool HasMultiuseGiftCardPayment { get; set; }
			public Guid? SelectedGuestId { get; set; }
			public Dictionary<Guid, string> LotteryCodesByGuest { get; set; } = new Dictionary<Guid, string>();
			public Dictionary<Guid, bool> HasEInvoiceByGuest { get; set; } = new Dictionary<Guid, bool>();
			public Dictionary<Guid, Dictionary<Guid, string>> CustomDataByGuest { get; set; } = new Dictionary<Guid, Dictionary<Guid, string>>();
			public Dictionary<Guid, Dictionary<Guid, CreditPaymentItemAdditionalData>> CreditPaymentDataByGuest = new Dictionary<Guid, Dictionary<Guid, CreditPaymentItemAdditionalData>>();
		}
		/// <summary>
		/// Creates and stores a default entry on a miss. Passing createIfNotExists false returns
		/// null instead, so read-only paths do not add entries for orders never seen on the payment
		/// screen.
		/// </summary>
		internal static OrderLotteryState GetOrderLotteryState(Guid orderId, bool createIfNotExists = true) {
			OrderLotteryState orderLotteryState;
			if(!OrderLotteryStates.TryGetValue(orderId, out orderLotteryState)) {
				if(!createIfNotExists)
					return null;
				orderLotteryState = new OrderLotteryState {
					HasEInvoice = false,
					PaymentSplitMode = PaymentSplitMode.None,
					HasPaymentForLottery = false,
					LotteryCode = null,
				};
				OrderLotteryStates[orderId] = orderLotteryState;
			}
			return orderLotteryState;
		}
		/// <summary>
		/// Vector path markup passed as the icon argument to AddButtonToPaymentScreen.
		/// </summary>
		const string LotteryIcon = @"M38,25.002C37.448,25.002,37,24.554,37,24.002L37,20.504C37,20.04 37.32,19.634 37.774,19.53 42.55,18.42 46.438,15.452 47.926,11.782 49.536,7.816 49.98,5.198 49.986,5.172 50.078,4.628 49.712,4.112 49.17,4.02 48.904,3.968 48.64,4.034 48.426,4.186 48.206,4.34 48.058,4.57 48.014,4.834 48.012,4.852 47.574,7.324 46.072,11.028 44.488,14.94 39.186,18.002 34,18.002L30,18.002C24.784,18.002 19.59,15 17.922,11.018 16.446,7.494 16.034,5.126 15.992,4.868 15.908,4.312 15.388,3.956 14.844,4.014 14.306,4.094 13.93,4.606 14.012,5.15 14.016,5.18 14.418,7.832 16.078,11.79 17.612,15.446 21.5,18.41 26.228,19.524 26.68,19.63 27,20.032 27,20.496L27,24C27,24.552 26.552,25 26,25 25.448,25 25,24.552 25,24L25,21.272C20.006,19.88 15.922,16.596 14.234,12.564 12.474,8.372 12.05,5.56 12.034,5.444 11.914,4.654 12.112,3.864 12.588,3.22 13.062,2.576 13.762,2.156 14.554,2.036 16.204,1.788 17.726,2.938 17.966,4.558 17.978,4.64 18.352,6.878 19.764,10.246 21.142,13.528 25.542,16.002 30,16.002L34,16.002C38.356,16.002 42.94,13.434 44.22,10.278 45.622,6.814 46.038,4.516 46.042,4.492 46.178,3.7 46.616,3.012 47.272,2.548 47.928,2.088 48.722,1.908 49.508,2.048 51.132,2.326 52.232,3.874 51.956,5.504 51.936,5.616 51.47,8.364 49.778,12.532 48.134,16.59 44.044,19.892 38.998,21.282L38.998,24.002C39,24.554,38.552,25.002,38,25.002zM32,14.002C28.692,14.002 26,11.31 26,8.002 26,4.694 28.692,2.002 32,2.002 35.308,2.002 38,4.694 38,8.002 38,11.31 35.308,14.002 32,14.002z M32,4.002C29.792,4.002 28,5.794 28,8.002 28,10.21 29.792,12.002 32,12.002 34.208,12.002 36,10.21 36,8.002 36,5.794 34.208,4.002 32,4.002zM32,62C22.074,62 14,53.926 14,44.002 14,39.452 15.702,35.108 18.792,31.77 19.164,31.364 19.798,31.34 20.204,31.716 20.61,32.092 20.634,32.724 20.256,33.13 17.512,36.096 16,39.958 16,44.002 16,52.824 23.178,60 32,60 40.822,60 48,52.824 48,44.002 48,35.178 40.822,28 32,28 29.404,28 26.82,28.638 24.532,29.846 24.042,30.104 23.438,29.918 23.18,29.428 22.922,28.94 23.112,28.334 23.598,28.076 26.176,26.718 29.08,26 32,26 41.926,26 50,34.076 50,44.002 50,53.926 41.926,62 32,62zM32,52.002C34.804,52.002 37,49.806 37,47.002 37,44.732 35.458,43.078 32.418,42.086L32.192,42.012C31.054,41.64 30,41.14 30,40.002 30,38.824 30.824,38.002 32,38.002 33.41,38.002 34.348,38.758 34.356,38.766 34.782,39.122 35.41,39.066 35.766,38.646 36.122,38.222 36.066,37.594 35.644,37.238 35.586,37.188 34.152,36.002 32,36.002 29.718,36.002 28,37.722 28,40.002 28,42.75 30.688,43.628 31.57,43.912L31.796,43.986C33.952,44.69 35,45.678 35,47.002 35,48.712 33.71,50.002 32,50.002 30.144,50.002 29.082,48.778 28.8,48.402 28.468,47.958 27.84,47.872 27.402,48.2 26.956,48.532 26.866,49.158 27.198,49.6 27.622,50.166 29.218,52.002 32,52.002zM32,54.002C32.554,54.002,33,53.554,33,53.002L33,52.002C33,51.45 32.554,51.002 32,51.002 31.45,51.002 31,51.45 31,52.002L31,53.002C31,53.554,31.45,54.002,32,54.002zM32,37.002C32.554,37.002,33,36.554,33,36.002L33,35.002C33,34.45 32.554,34.002 32,34.002 31.45,34.002 31,34.45 31,35.002L31,36.002C31,36.554,31.45,37.002,32,37.002zM50.248,30.002C50.46,30.002,50.676,29.934,50.856,29.794L54.82,26.75C55.258,26.414 55.342,25.786 55.004,25.348 54.67,24.912 54.046,24.83 53.604,25.164L49.638,28.208C49.2,28.544 49.118,29.172 49.456,29.61 49.652,29.868 49.948,30.002 50.248,30.002zM13.144,56.208L9.18,59.254C8.742,59.59 8.658,60.218 8.996,60.656 9.192,60.912 9.488,61.046 9.788,61.046 9.998,61.046 10.214,60.978 10.396,60.838L14.362,57.794C14.8,57.458 14.882,56.83 14.544,56.392 14.21,55.958 13.582,55.876 13.144,56.208zM53.52,38.43C53.62,38.898 54.036,39.222 54.496,39.222 54.564,39.222 54.634,39.214 54.704,39.2L59.594,38.158C60.134,38.042 60.476,37.512 60.364,36.97 60.246,36.43 59.712,36.09 59.178,36.2L54.288,37.242C53.748,37.358,53.404,37.888,53.52,38.43zM10.48,47.574C10.364,47.034,9.828,46.698,9.294,46.804L4.404,47.846C3.864,47.962 3.522,48.492 3.634,49.034 3.736,49.502 4.15,49.826 4.612,49.826 4.68,49.826 4.748,49.818 4.82,49.804L9.71,48.762C10.25,48.646,10.596,48.116,10.48,47.574zM59.458,48.564L54.596,47.398C54.06,47.262 53.518,47.602 53.388,48.138 53.258,48.674 53.592,49.214 54.128,49.344L58.99,50.51C59.068,50.53 59.146,50.538 59.224,50.538 59.676,50.538 60.086,50.23 60.194,49.77 60.328,49.232 59.996,48.694 59.458,48.564zM4.542,37.44L9.404,38.606C9.482,38.626 9.56,38.634 9.638,38.634 10.09,38.634 10.5,38.326 10.61,37.866 10.738,37.328 10.406,36.79 9.87,36.66L5.008,35.494C4.466,35.358 3.93,35.698 3.8,36.234 3.67,36.77 4.004,37.31 4.542,37.44zM50.504,56.7C50.074,56.35 49.444,56.42 49.096,56.848 48.748,57.278 48.814,57.906 49.246,58.254L53.13,61.398C53.314,61.548 53.536,61.62 53.756,61.62 54.048,61.62 54.338,61.494 54.536,61.248 54.884,60.818 54.818,60.19 54.388,59.842L50.504,56.7zM10.87,24.606C10.44,24.256 9.81,24.324 9.464,24.754 9.116,25.184 9.182,25.812 9.612,26.16L13.496,29.304C13.682,29.454 13.904,29.526 14.124,29.526 14.416,29.526 14.706,29.4 14.904,29.154 15.25,28.724 15.184,28.096 14.754,27.748L10.87,24.606z";
		/// <summary>
		/// Does nothing for orders without state. The button is visible only with an eligible
		/// payment, no e-invoice, and mode None, BySeats or UnitedByGuests. It is on only if it is
		/// visible and the current code is non-empty. For example, in BySeats with guest G selected
		/// and LotteryCodesByGuest[G] = "ABC", the caption is the on format filled with "ABC". With
		/// no guest selected, the code is null and the button shows the off caption.
		/// </summary>
		static void InvalidateButton(Guid orderId) {
			var state = GetOrderLotteryState(orderId, false);
			if(state == null) return;
			var visible = state.HasPaymentForLottery && !state.HasEInvoice
				&& (state.PaymentSplitMode == PaymentSplitMode.None || state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests);
			var currentCode =
				state.PaymentSplitMode == PaymentSplitMode.None
				? state.LotteryCode
				: (state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests)
				&& state.SelectedGuestId != null && state.LotteryCodesByGuest.ContainsKey(state.SelectedGuestId.Value)
				? state.LotteryCodesByGuest[state.SelectedGuestId.Value]
				: null;
			var isOn = visible && !string.IsNullOrEmpty(currentCode);
			var caption = isOn ? string.Format(TelsavelResources.LotteryCodeToggleOnCaptionFormat, currentCode) : TelsavelResources.LotteryCodeToggleOffCaption;
			PluginContext.Operations.UpdatePaymentScreenButtonState(buttonId, caption, isOn, visible, null);
		}
		/// <summary>
		/// If the order is not eligible, the order-level code is cleared and no dialog opens.
		/// Otherwise the existing code for the current mode is loaded into prev, a dialog edits it,
		/// and the result is written back only if the dialog reports success.
		/// </summary>
		static void OnButtonClick((IOrder order, IOperationService os, IViewManager vm, (Guid cashId, string cashName, bool isFastCash, string chequePrefix) assignments) x) {
			var state = GetOrderLotteryState(x.order.Id);
			if(!state.HasPaymentForLottery || state.HasEInvoice) {
				state.LotteryCode = null;
				InvalidateButton(x.order.Id);
				return;
			}
			var prev = state.LotteryCode;
			if(state.PaymentSplitMode == PaymentSplitMode.None) {
				prev = state.LotteryCode;
				InvalidateButton(x.order.Id);
			} else if(state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests) {
				if(state.SelectedGuestId != null) {
					// Once the selected guest has a prepay payment, that guest's code can no
					// longer be changed, so the click is ignored.
					if(x.order.Payments.Any(p => p.IsPrepay && p.GuestId == state.SelectedGuestId))
						return;
					state.LotteryCodesByGuest.TryGetValue(state.SelectedGuestId.Value, out prev);
					InvalidateButton(x.order.Id);
				}
			}
			// With no code yet, the keyboard opens directly. With a code, a change/remove chooser
			// opens first. A false return from either means cancel and leaves the state unchanged.
			if(string.IsNullOrEmpty(prev) ? !ShowLotteryKeyboard(x.vm, ref prev) : !ShowLotteryChooserPopup(x.order.Id, x.vm, ref prev))
				return;
			// After a removal in the chooser, prev is null. In the by-guest modes this stores a
			// null value under the guest key, which GetLotteryCodeForOrder and InvalidateButton
			// treat as no code.
			if(state.PaymentSplitMode == PaymentSplitMode.None) {
				state.LotteryCode = prev;
				InvalidateButton(x.order.Id);
			} else if(state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests) {
				if(state.SelectedGuestId != null) {
					state.LotteryCodesByGuest[state.SelectedGuestId.Value] = prev;
					InvalidateButton(x.order.Id);
				}
			}
		}
		/// <summary>
		/// Never creates state. In mode None the order-level code is returned only for non-prepay
		/// payments. The by-guest modes return the selected guest's code whatever isPrepay is. Any
		/// other combination yields null. The result is true only for a non-empty code.
		/// </summary>
		public static bool GetLotteryCodeForOrder(Guid orderId, bool isPrepay, out string lotteryCode) {
			var state = GetOrderLotteryState(orderId, false);
			if(state == null) {
				lotteryCode = null;
				return false;
			}
			if(state.PaymentSplitMode == PaymentSplitMode.None && !isPrepay) {
				lotteryCode = state.LotteryCode;
			} else if((state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests) && state.SelectedGuestId != null) {
				state.LotteryCodesByGuest.TryGetValue(state.SelectedGuestId.Value, out lotteryCode);
			} else
				lotteryCode = null;
			return !string.IsNullOrEmpty(lotteryCode);
		}
		static bool HasEInvoice(Guid orderId) {
			return PluginContext.Operations.IsOrderHasVatInvoice(orderId);
		}
		/// <summary>
		/// Returns the payments whose type is mapped to TelsavelEcr.MultiUseRegister. Without
		/// mappings it returns an empty array.
		/// </summary>
		static IReadOnlyCollection<IPaymentItem> GetMultiuseGiftCardPayments(IReadOnlyCollection<IPaymentItem> payments, IReadOnlyCollection<IPaymentTypeToFiscalRegisterPaymentTypeId> mappings) {
			if(mappings == null) return new IPaymentItem[0];
			return payments.Where(p => mappings.Any(m => m.FiscalRegisterPaymentTypeId == TelsavelEcr.MultiUseRegister && m.PaymentType.Id == p.Type.Id)).ToList();
		}
		/// <summary>
		/// Eligibility needs lottery-eligible sums of at least 1.0 and no disqualifying payment.
		/// For example, eligible payments of 0.60 and 0.50 make 1.10, which gives true. An eligible
		/// 5.00 plus a meal-voucher payment of 0.10 gives false. A single eligible 0.90 gives
		/// false.
		/// </summary>
		static bool HasPaymentForLottery(IReadOnlyCollection<IPaymentItem> orderPayments, ChequeTask chequeTask, IReadOnlyCollection<IPaymentTypeToFiscalRegisterPaymentTypeId> mappings, Guid? selectedGuestId) {
			if(orderPayments == null) return false;
			var hasOther = false;
			var lottery = 0.0M;
			// For a non-refund cheque that has prepayments, the cheque's own payments count first.
			// Any cash above zero disqualifies. Card payments that are default non-cash or on a
			// lottery register add to the sum. The first other card payment sets hasOther and ends
			// the loop, so the order-payment loop below stops at once.
			if(chequeTask != null && !chequeTask.IsRefund && chequeTask.PrepaymentIds.Count > 0) {
				if(chequeTask.CashPayment > 0.00M)
					hasOther = true;
				foreach(var cp in chequeTask.CardPayments) {
					if(cp.IsDefaultNonCash || TelsavelEcr.LotteryPaymentRegisterIds.Contains(cp.PaymentRegisterId))
						lottery += cp.Sum;
					else {
						hasOther = true;
						break;
					}
				}
			}
			// With a guest selected, only that guest's payments are considered. Otherwise all
			// order payments are.
			foreach(var payment in (selectedGuestId.HasValue ? orderPayments.Where(p => p.GuestId == selectedGuestId).ToArray() : orderPayments)) {
				if(hasOther)
					break;
				// On a refund cheque, the prepayments being refunded are left out of the check.
				if(chequeTask != null && chequeTask.IsRefund && chequeTask.PrepaymentIds.Contains(payment.Id)) continue;
				var paymentKey = PluginContext.Operations.GetPaymentSystemKey(payment.Type);
				var registerId = mappings?.FirstOrDefault(m => m.PaymentType.Id == payment.Type.Id)?.FiscalRegisterPaymentTypeId;
				// A payment mapped to the multi-use register makes the result false immediately,
				// even if the lottery sum has already reached 1.0.
				if(registerId == TelsavelEcr.MultiUseRegister)
					return false;
				// Payments on a non-lottery register, or with one of the listed voucher payment
				// keys, disqualify only when their sum is positive. Zero or negative amounts are
				// ignored rather than added.
				if(!TelsavelEcr.LotteryPaymentRegisterIds.Contains(registerId) || paymentKey == TelsavelFiscalPlugin.MealVoucherPaymentKeyName || paymentKey == TelsavelFiscalPlugin.QSavePaymentKeyName || paymentKey == TelsavelFiscalPlugin.ArgenteaEVoucherPaymentKeyName || paymentKey == TelsavelFiscalPlugin.ArgenteaVoucherPaymentKeyName)
					hasOther |= payment.Sum > 0.00M;
				else
					lottery += payment.Sum;
			}
			return !hasOther && lottery >= 1.0M;
		}
		/// <summary>
		/// Prefills the keyboard with the current code. The code may be typed, swiped (Track2 is
		/// taken) or scanned. Any other result, such as cancel, returns false and leaves
		/// lotteryCode unchanged.
		/// </summary>
		static bool ShowLotteryKeyboard(IViewManager viewManager, ref string lotteryCode) {
			switch(viewManager.ShowExtendedKeyboardDialog(TelsavelResources.EnterLotteryCodeOrSwipeCard, lotteryCode, false, int.MaxValue, false, false, true, true, null, null)) {
			case StringInputDialogResult sr:
				lotteryCode = sr.Result;
				return true;
			case CardInputDialogResult cr:
				lotteryCode = cr.Track2;
				return true;
			case BarcodeInputDialogResult br:
				lotteryCode = br.Barcode;
				return true;
			default:
				return false;
			}
		}
		/// <summary>
		/// Returns false when the order has no state. Choice 0 reuses the keyboard. Choice 1 clears
		/// the code in state immediately and returns true with a null code. Dismissing the popup
		/// returns false.
		/// </summary>
		static bool ShowLotteryChooserPopup(Guid orderId, IViewManager viewManager, ref string lotteryCode) {
			if(!OrderLotteryStates.ContainsKey(orderId)) return false;
			switch(viewManager.ShowChooserPopup(string.IsNullOrEmpty(lotteryCode) ? TelsavelResources.LotteryCode : string.Format(TelsavelResources.LotteryCodeFormat, lotteryCode), new List<string> { TelsavelResources.ChangeLotteryCode, TelsavelResources.RemoveLotteryCode })) {
			case 0:
				return ShowLotteryKeyboard(viewManager, ref lotteryCode);
			case 1:
				lotteryCode = null;
				var state = GetOrderLotteryState(orderId, false);
				if(state != null) {
					if(state.PaymentSplitMode == PaymentSplitMode.None)
						state.LotteryCode = lotteryCode;
					else if(state.SelectedGuestId.HasValue && (state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests))
						state.LotteryCodesByGuest.Remove(state.SelectedGuestId.Value);
				}
				return true;
			default:
				return false;
			}
		}
		/// <summary>
		/// The id is kept in the static field for later state updates. The host's disposable handle
		/// is returned to the caller.
		/// </summary>
		public static IDisposable AddLotteryToggleButton() {
			var (buttonId, button) = PluginContext.Operations.AddButtonToPaymentScreen(TelsavelResources.LotteryCodeToggleOnCaptionFormat, false, true, OnButtonClick, LotteryIcon);
			TelsavelLottery.buttonId = buttonId;
			return button;
		}
		/// <summary>
		/// Order currently open on the payment screen. PaymentScreenUpdated refreshes the button
		/// only for this order, not for the orderId it receives.
		/// </summary>
		static Guid? paymentPageOrderId;
		/// <summary>
		/// Eligibility here uses all order payments without a cheque, mappings or guest filter, so
		/// the multi-use register rule cannot apply until PaymentScreenUpdated runs.
		/// </summary>
		public static void EnterPaymentScreen(Guid orderId, PaymentSplitMode splitMode) {
			paymentPageOrderId = orderId;
			var order = PluginContext.Operations.GetOrderById(orderId);
			var state = GetOrderLotteryState(orderId);
			state.HasPaymentForLottery = HasPaymentForLottery(order.Payments, null, null, null);
			state.HasEInvoice = HasEInvoice(orderId);
			state.PaymentSplitMode = splitMode;
			InvalidateButton(orderId);
		}
		/// <summary>
		/// Stores no button refreshes from later updates. The order's lottery state is kept.
		/// </summary>
		public static void LeavePaymentScreen() {
			paymentPageOrderId = null;
		}
		/// <summary>
		/// The only place entries leave OrderLotteryStates, so each order's state lives until this
		/// is called.
		/// </summary>
		public static void OrderClosedOrDeleted(Guid orderId) {
			OrderLotteryStates.Remove(orderId);
		}

		/// <summary>
		/// A null splitMode keeps the stored mode. The earlier values are captured first so that
		/// the transitions below can be detected after the state is overwritten.
		/// </summary>
		public static void PaymentScreenUpdated(Guid orderId, IReadOnlyCollection<IPaymentItem> orderPayments, PaymentSplitMode? splitMode, ChequeTask chequeTask, IViewManager vm, IReadOnlyCollection<IPaymentTypeToFiscalRegisterPaymentTypeId> mappings, Guid? selectedGuestId,
			Dictionary<Guid, bool> eInvoiceByGuest = null) {
			var state = GetOrderLotteryState(orderId);
			// Counts a guest key holding null as a code as well, because Any only checks that
			// entries exist.
			var hadLotteryCode = !string.IsNullOrEmpty(state.LotteryCode) || state.LotteryCodesByGuest.Any();
			var prevHasPaymentForLottery = state.HasPaymentForLottery;
			var prevHasEInvoice = state.HasEInvoice;
			var prevCombinedPayments = state.PaymentSplitMode == PaymentSplitMode.None;
			var prevHasMultiuseGiftCardPayment = state.HasMultiuseGiftCardPayment;
			var prevGuestId = state.SelectedGuestId;
			// Uses the mode from before this update, so a guest change is only recognised when the
			// order was already split by guests.
			var guestChanged = (state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests) && prevGuestId != selectedGuestId;
			state.HasPaymentForLottery = HasPaymentForLottery(orderPayments, chequeTask, mappings, selectedGuestId);
			if(splitMode != null)
				state.PaymentSplitMode = splitMode.Value;
			// In the by-guest modes, this takes the selected guest's flag, defaulting to false.
			// Otherwise any entry at all counts. For example, {G1: false} still gives true in mode
			// None.
			state.HasEInvoice = state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests ? selectedGuestId.HasValue && eInvoiceByGuest?.ContainsKey(selectedGuestId.Value) == true && eInvoiceByGuest[selectedGuestId.Value] : eInvoiceByGuest != null ? eInvoiceByGuest.Any() : false;
			var multiuseGiftCardPayments = GetMultiuseGiftCardPayments(orderPayments, mappings);
			state.HasMultiuseGiftCardPayment = multiuseGiftCardPayments.Count > 0;
			state.SelectedGuestId = selectedGuestId;
			if(eInvoiceByGuest != null)
				state.HasEInvoiceByGuest = eInvoiceByGuest;
			// At most one branch runs per update, in this priority order: lost eligibility, newly
			// gained e-invoice, switch to split, switch to combined.
			if(hadLotteryCode) {
				// A guest change is excluded because the eligibility it compares belongs to a
				// different guest. Removing the new guest's code on that basis would be wrong.
				if(prevHasPaymentForLottery && !state.HasPaymentForLottery && !guestChanged) {
					if(state.PaymentSplitMode == PaymentSplitMode.None) {
						state.LotteryCode = null;
						vm.ShowErrorPopup(TelsavelResources.LotteryDeletedOnPayments);
					} else if(selectedGuestId.HasValue && state.LotteryCodesByGuest.Remove(selectedGuestId.Value))
						vm.ShowErrorPopup(TelsavelResources.LotteryDeletedOnPayments);
				} else if(!prevHasEInvoice && state.HasEInvoice) {
					if(state.PaymentSplitMode == PaymentSplitMode.None) {
						state.LotteryCode = null;
						vm.ShowErrorPopup(TelsavelResources.LotteryDeletedOnEInvoice);
					} else if((state.PaymentSplitMode == PaymentSplitMode.BySeats || state.PaymentSplitMode == PaymentSplitMode.UnitedByGuests) && !guestChanged && selectedGuestId.HasValue && state.LotteryCodesByGuest.Remove(selectedGuestId.Value))
						vm.ShowErrorPopup(TelsavelResources.LotteryDeletedOnEInvoice);
				} else if(prevCombinedPayments && state.PaymentSplitMode != PaymentSplitMode.None) {
					// Switching between combined and split payment drops the codes of the mode
					// being left, without a popup.
					state.LotteryCode = null;
				} else if(!prevCombinedPayments && state.PaymentSplitMode == PaymentSplitMode.None) {
					state.LotteryCodesByGuest.Clear();
				}
			}
			// Warns only when the first multi-use gift card payment appears on an e-invoice order,
			// not on every update while it remains.
			if(state.HasMultiuseGiftCardPayment && !prevHasMultiuseGiftCardPayment && state.HasEInvoice)
				vm.ShowErrorPopup(string.Format(TelsavelResources.CannotAddPaymentToEinvoiceOrder, multiuseGiftCardPayments?.FirstOrDefault()?.Type.Name));
			// Refreshes the button only while a payment screen is open.
			if(paymentPageOrderId.HasValue)
				InvalidateButton(paymentPageOrderId.Value);
		}
	}
}

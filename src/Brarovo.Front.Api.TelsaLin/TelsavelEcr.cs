/*
 * Drives a fiscal cash register through TelsavelDriver and implements the host's ICashRegister
 * contract for it. Start builds the driver from the COM port, timeout and activation code
 * settings, and the state and Instance fields track whether the device is running. DoCheque is the
 * core path. It first decides whether a receipt is needed at all, then wraps sales, discounts,
 * lottery code, footer text and payments in one driver transaction that is ended on success and
 * cancelled and reset on failure. The date and fiscal number of each sale or prepayment receipt
 * are kept in local storage, so later refunds can supply the original document. Free text
 * documents go through PrintTextLines, which maps markup elements to driver print calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TelsaLin.Driver;
using static Brarovo.Front.Api.TelsaLin.Driver.TelsavelProtocol;
using Brarovo.Front.Api.TelsaLin.Resources;
using Brarovo.Front.Api.TelsaLin.Storage;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.TelsaLin {
    /// <summary>
    /// Holds one driver connection and the settings it was built from. Most public methods call
    /// _driver directly, so they need a successful Start first.
    /// </summary>
    internal class TelsavelEcr : ICashRegister {
        /// <summary>
        /// Set at the end of a successful Start and cleared at the beginning of Stop, so other
        /// classes can reach the register that is currently running.
        /// </summary>
        public static TelsavelEcr Instance { get; private set; }

        /// <summary>
        /// Created in Start and replaced on every restart. It stays null until the first Start.
        /// </summary>
        private TelsavelDriver _driver;

        private const int DefaultCashPaymentId = 0;
        private const int DefaultCardPaymentId = 1;
        private const int DefaultCheckPaymentId = 2;
        /// <summary>
        /// QR module size used when a qrcode element has no size attribute or an unknown one; it
        /// equals the "normal" entry of QrCodeSizeToValue.
        /// </summary>
        private const int DefaultSize = 10;
        /// <summary>
        /// QR error correction used when the correction attribute is absent or unknown; it equals
        /// the "low" entry of QrCodeCorrectionToValue.
        /// </summary>
        private const int DefaultCorrection = 0;
        /// <summary>
        /// Passed to the driver connection, so all text sent to the register is encoded as UTF-8.
        /// </summary>
        private static readonly Encoding DefaultCodepage = Encoding.UTF8;

        /// <summary>
        /// регистр оплат в чеке с иконой карты
        /// </summary>
        internal const string ChequePaymentRegister = "CHEQUE";

        /// <summary>
        /// регистр оплат в чеке с иконой карты
        /// </summary>
        internal const string CardPaymentRegister = "CARD";

        /// <summary>
        /// регистр оплат в чеке наличными (icon=Banknotes)
        /// </summary>
        internal const string BancPaymentRegister = "BANC";

        /// <summary>
        /// регистр оплат в чеке Credito/Corporate Dining
        /// </summary>
        internal const string CredPaymentRegister = "CRED_T4";

        /// <summary>
        /// регистр оплат в чеке Ticket Type1
        /// </summary>
        internal const string T1PaymentRegister = "TICK_T1";

        /// <summary>
        /// регистр оплат в чеке Ticket Type3
        /// </summary>
        internal const string T3PaymentRegister = "TICK_T3";
        /// <summary>
        /// регистр оплат в чеке CRED_T6
        /// </summary>
        internal const string MultiUseRegister = "CRED_T6";

        /// <summary>
        /// Cached by ReadSerialNumber once a non-empty value is found. It is used for refunds and
        /// in every result.
        /// </summary>
        private string _serialNumber;

        /// <summary>
        /// Keeps the fiscal document number and date of each printed order or prepayment. The
        /// refund path of DoCheque reads them back.
        /// </summary>
        private readonly Storage.Storage _storage;

        /// <summary>
        /// These names are advertised by GetQueryInfo and matched by DirectIo, so both places must
        /// keep the same text.
        /// </summary>
        private const string PrintZReportCommandName = "PrintZReportOnCashRegister";
        private const string PrintXReportCommandName = "PrintXReportOnCashRegister";

        /// <summary>
        /// 39. Распечатать официальное (счет)/неофициальное (оферта) приглашение на обед
        /// </summary>
        private const int CorporateDiningInvoiceFunc = 39;

        /// <summary>
        /// Register choices offered for payment type mapping. TICK_T3 is not listed here, but
        /// DoCheque and IsVoucherPayment still handle it.
        /// </summary>
        public static readonly List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes = new List<FiscalRegisterPaymentType> {
            new FiscalRegisterPaymentType { Id = ChequePaymentRegister, Name = TelsavelResources.ChequePayment },
            new FiscalRegisterPaymentType { Id = CardPaymentRegister, Name = TelsavelResources.CreditCardPayment },
            new FiscalRegisterPaymentType { Id = BancPaymentRegister, Name = TelsavelResources.AtmPayment },
            new FiscalRegisterPaymentType { Id = CredPaymentRegister, Name = TelsavelResources.PaymentNotCollectedType4 },
            new FiscalRegisterPaymentType { Id = T1PaymentRegister, Name = TelsavelResources.MealVoucherType1 },
            new FiscalRegisterPaymentType { Id = MultiUseRegister, Name = TelsavelResources.MultiuseGiftCard },
        };

        /// <summary>
        /// Card and ATM register ids, exposed as a static list to other classes.
        /// </summary>
        public static readonly List<string> LotteryPaymentRegisterIds = new List<string>
        {
            CardPaymentRegister,
            BancPaymentRegister
        };

        /// <summary>
        /// A payment type mapped to either of these registers counts as a voucher in
        /// IsVoucherPayment.
        /// </summary>
        public static readonly List<string> MealVoucherPaymentRegisterIds = new List<string>
        {
            T1PaymentRegister,
            T3PaymentRegister
        };

        private const int TaxesCount = 99;

        /// <summary>
        /// Filled by the static constructor with 99 departments, ids "1" to "99", each named
        /// through DepartmentNumberFormat with its number.
        /// </summary>
        public static readonly List<FiscalRegisterTaxItem> Taxes;

        static TelsavelEcr() {
            Taxes = new List<FiscalRegisterTaxItem>();
            // Ids are written with the invariant culture, so they match what GetSaleVatDepartment
            // produces for a sale's tax id.
            for(var taxId = 1; taxId <= TaxesCount; taxId++) {
                var tax = new  FiscalRegisterTaxItem(taxId.ToString(CultureInfo.InvariantCulture), true, false, 0, string.Format(TelsavelResources.DepartmentNumberFormat, taxId));
                Taxes.Add(tax);
            }
        }
        /// <summary>
        /// Maps the correction attribute of a qrcode element to the level value sent to the driver.
        /// Keys are compared case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, int> QrCodeCorrectionToValue = new Dictionary<string, int> {
            {"low", 0},
            {"medium", 1},
            {"high", 2},
            {"ultra", 3},
        };
        /// <summary>
        /// Maps the size attribute of a qrcode element to the module size sent to the driver. For
        /// example, "large" sends 12.
        /// </summary>
        private static readonly Dictionary<string, int> QrCodeSizeToValue = new Dictionary<string, int> {
            {"tiny", 4},
            {"small", 8},
            {"normal", 10},
            {"large", 12},
            {"extralarge", 16},
        };

        /// <summary>
        /// Characters replaced in item names and in printed text lines, each with its substitute.
        /// ValidateItemName and ValidateNonFiscalText both use this map.
        /// </summary>
        private static readonly Dictionary<char, char> ReplaceUnsupportedCharsDict = new Dictionary<char, char> {{',', '.'}, {';', '.'}, {'|', '-'}, {'&', '-'}};

        /// <summary>
        /// Line widths in characters, used to cut text in PrintTextLines and reported in
        /// GetCashRegisterDriverParameters.
        /// </summary>
        private int _font0Width;
        private int _font1Width;
        private int _font2Width;

        /// <summary>
        /// Wraps the host settings and reads the font widths once. An unset width becomes 40; the
        /// driver is not created until Start.
        /// </summary>
        public TelsavelEcr(Guid deviceId, CashRegisterSettings settings) {
            if(settings == null) {
                throw new ArgumentNullException(nameof(settings));
            }
            DeviceId = deviceId;
            Settings = new TelsavelSettings(settings);
            _font0Width = (int)Settings.Font0Width.Value.GetValueOrDefault(40);
            _font1Width = (int)Settings.Font0Width.Value.GetValueOrDefault(40);
            _font2Width = (int)Settings.Font0Width.Value.GetValueOrDefault(40);
            _storage = new Storage.Storage();
        }

        public Guid DeviceId { get; }

        public string DeviceName => "TELSAVEL ECR";

        private string _statusMessage = "";
        private State _state = State.Starting;

        private TelsavelSettings Settings { get; set; }

        /// <summary>
        /// The comment shows the status message when one is set. Otherwise it shows the stopped or
        /// started resource text, or nothing for the other states.
        /// </summary>
        public DeviceInfo GetDeviceInfo() {
            return new DeviceInfo {
                State = _state,
                Comment = _state == State.Stopped
                    ? (!string.IsNullOrWhiteSpace(_statusMessage) ? _statusMessage : TelsavelResources.DeviceStoppedState)
                    : _state == State.Running
                        ? (!string.IsNullOrWhiteSpace(_statusMessage) ? _statusMessage : TelsavelResources.DeviceStartedState)
                        : !string.IsNullOrWhiteSpace(_statusMessage)
                            ? _statusMessage
                            : string.Empty,
                Settings = Settings.CashRegisterSettings,
            };
        }

        /// <summary>
        /// Rebuilds the driver connection from the current settings. The device ends Running on
        /// success and Stopped on any failure.
        /// </summary>
        public void Start() {
            LogInfo("Start");
            SetState(State.Starting);
            // A connected previous driver is stopped before the settings check, so a failing Start
            // leaves the old connection closed.
            if(_driver != null && _driver.Connected) {
                _driver.Stop();
            }
            // Both values are required: the port number becomes the connection target and the
            // timeout the per-command limit in seconds. Missing either one leaves the device
            // Stopped and raises WrongSettings.
            if(Settings.CommandTimeout.Value == null || Settings.ComPortNumber.Value == null) {
                SetState(State.Stopped);
                LogError("Start - wrong settings error");
                throw new DeviceException(DeviceError.WrongSettings, TelsavelResources.ErrorInSettings);
            }
            try {
                // The port number is passed as invariant-culture text; for example, port 3 becomes
                // "3".
                var fileSettings = new FileConnectionSettings(
                    Settings.ComPortNumber.Value?.ToString(CultureInfo.InvariantCulture),
                    TimeSpan.FromSeconds((int)Settings.CommandTimeout.Value),
                    Settings.ActivationCode.Value,
                    DefaultCodepage);
                _driver = new TelsavelDriver(fileSettings);
                _driver.Start();
            } catch (Exception) {
                SetState(State.Stopped);
                throw;
            }
            // Instance is published only after the driver has started, and only then does the
            // state move to Running.
            Instance = this;
            SetState(State.Running);
        }

        public void Stop() {
            // Instance is cleared first, so other code stops reaching this register while the
            // driver shuts down. The driver call is skipped when no driver was ever created.
            Instance = null;
            SetState(State.Stopping);
            _driver?.Stop();
            SetState(State.Stopped);
        }

        /// <summary>
        /// Stops the device, rebuilds TelsavelSettings from the new values cast to
        /// CashRegisterSettings, and starts again only when Autorun is set. The font widths keep
        /// the values read in the constructor.
        /// </summary>
        public void Setup(DeviceSettings newSettings) {
            if(newSettings == null) {
                throw new ArgumentNullException(nameof(newSettings));
            }
            LogInfo("Setup");
            Stop();
            Settings = new TelsavelSettings((CashRegisterSettings)newSettings);
            if(newSettings.Autorun) {
                Start();
            }
            LogInfo("Setup OK");
        }

        /// <summary>
        /// Only stops the driver; it leaves Instance and the state unchanged.
        /// </summary>
        public void RemoveDevice() {
            _driver?.Stop();
        }

        /// <summary>
        /// Returns the name of the first host payment type whose system key is one of the four
        /// voucher keys, or null if there is none. DoCheque compares default non-cash payments by
        /// this name to treat them as vouchers.
        /// </summary>
        private static string GetMealVoucherPaymentName() {
            return PluginContext.Operations.GetPaymentTypes().FirstOrDefault(p => {
                var systemKey = PluginContext.Operations.GetPaymentSystemKey(p);
                return systemKey == TelsavelFiscalPlugin.MealVoucherPaymentKeyName ||
                       systemKey == TelsavelFiscalPlugin.QSavePaymentKeyName ||
                       systemKey == TelsavelFiscalPlugin.ArgenteaEVoucherPaymentKeyName ||
                       systemKey == TelsavelFiscalPlugin.ArgenteaVoucherPaymentKeyName;
            })?.Name;
        }

        /// <summary>
        /// Collects VoucherPaymentInfo entries for a cheque; each custom data string is a JSON
        /// array read with DataContractJsonSerializer. A blank or unparsable string raises a
        /// DeviceException with the matching resource message, so the whole cheque fails.
        /// </summary>
        private List<VoucherPaymentInfo> TryGetMealVoucherData(IOrder order, bool isPrepay, TelsavelLottery.OrderLotteryState orderLotteryState, List<Guid> voucherPrepaymentIdsToRemove) {
            LogInfo($"TryGetMealVoucherData for order {order.Id}");
            var voucherPaymentInfos = new List<VoucherPaymentInfo>();
            var mappings = PluginContext.Operations.TryGetCashRegisterInfoById(DeviceId)?.PaymentTypeToFiscalRegisterPaymentTypeIds;
            // The guest cache is used only for a prepay in ByUsers or BySeparateReceipt split mode
            // with a selected guest. Every other case reads the order's own payments instead.
            if (isPrepay && orderLotteryState != null && orderLotteryState.SelectedGuestId.HasValue &&
                (orderLotteryState.PaymentSplitMode == PaymentSplitMode.ByUsers ||
                 orderLotteryState.PaymentSplitMode == PaymentSplitMode.BySeparateReceipt)) {
                // A guest with no cache entry, or a null entry, yields an empty list rather than
                // an error. DoCheque then only logs a warning and adds no voucher payments.
                if(!orderLotteryState.CustomDataByGuest.TryGetValue(orderLotteryState.SelectedGuestId.Value, out Dictionary<Guid, string> customDataDictionary)) {
                    LogError($"Cannot find custom data por guest {orderLotteryState.SelectedGuestId}");
                    return voucherPaymentInfos;
                }
                if(customDataDictionary == null) {
                    return voucherPaymentInfos;
                }
                // Every cached entry of the guest is parsed, not only the prepayments of this
                // cheque, and one blank value aborts the cheque.
                foreach (var customData in customDataDictionary) {
                    if(string.IsNullOrWhiteSpace(customData.Value)) {
                        LogError($"Custom payment data for guest id={orderLotteryState.SelectedGuestId}, customData is null");
                        throw new DeviceException(TelsavelResources.VoucherPaymentInfoMissingError);
                    }

                    LogInfo($"Meal voucher payment data for guest {orderLotteryState.SelectedGuestId}: {customData}");

                    try {
                        using(var ms = new MemoryStream(Encoding.UTF8.GetBytes(customData.Value))) {
                            var serializer = new DataContractJsonSerializer(typeof(VoucherPaymentInfo[]));
                            voucherPaymentInfos.AddRange((VoucherPaymentInfo[])serializer.ReadObject(ms));
                        }
                    } catch (Exception e) {
                        LogError($"Failed to parse meal voucher payment data: {e.Message} for guest {orderLotteryState.SelectedGuestId}");
                        throw new DeviceException(TelsavelResources.VoucherPaymentInfoFormatError);
                    }
                }
                // Ids listed by the refund path are dropped from the guest cache only after all
                // entries were parsed, so a parse failure leaves the cache unchanged. An id that
                // is not found is only logged.
                foreach (var prepaymentIdToRemove in voucherPrepaymentIdsToRemove) {
                    if(!customDataDictionary.Remove(prepaymentIdToRemove)) {
                        LogWarn($"Removing guest {orderLotteryState.SelectedGuestId.Value} prepayment {prepaymentIdToRemove}, prepayment not found.");
                    }
                }
            } else {
                // A payment is treated as a voucher by IsVoucherPayment, either by its fiscal
                // register mapping or by its payment system key.
                var mealVoucherPaymentItems = order.Payments
                    .Where(p => IsVoucherPayment(p, mappings))
                    .ToList();

                foreach (var mealVoucherPaymentItem in mealVoucherPaymentItems) {
                    if (mealVoucherPaymentItem == null) return null;

                    // Only ExternalPaymentItemAdditionalData carries the custom data. Any other
                    // kind of additional data counts as missing and raises
                    // VoucherPaymentInfoMissingError.
                    var paymentCustomData =
                        (mealVoucherPaymentItem.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData;

                    if (string.IsNullOrWhiteSpace(paymentCustomData)) {
                        LogError($"Payment item id={mealVoucherPaymentItem.Id}, sum={mealVoucherPaymentItem.Sum} - customData not found");
                        throw new DeviceException(TelsavelResources.VoucherPaymentInfoMissingError);
                    }

                    LogInfo("Meal voucher payment data: " + paymentCustomData);

                    try {
                        using(var ms = new MemoryStream(Encoding.UTF8.GetBytes(paymentCustomData))) {
                            var serializer = new DataContractJsonSerializer(typeof(VoucherPaymentInfo[]));
                            voucherPaymentInfos.AddRange((VoucherPaymentInfo[])serializer.ReadObject(ms));
                        }
                    } catch (Exception e) {
                        LogError("Failed to parse meal voucher payment data: " + e.Message);
                        throw new DeviceException(TelsavelResources.VoucherPaymentInfoFormatError);
                    }
                }
            }
            return voucherPaymentInfos;
        }

        /// <summary>
        /// Prints one fiscal receipt or refund for the task and returns the register data with VAT
        /// totals. The skip checks run before anything is sent. Inside the transaction, the refund
        /// header is opened before the sales, and the subtotal comes before the payments.
        /// EndTransaction is the only call that yields the document numbers.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, Api.Devices.IOperationDataContext context) {
            LogInfo("DoCheque");

            // Orders with a VAT e-invoice get no receipt, but the result still carries VAT totals
            // computed from the task.
            if(PluginContext.Operations.IsOrderHasVatInvoice(chequeTask.OrderId)) {
                LogInfo("Order has e-invoice, skipping issuing a receipt");
                var result = BuildCashRegisterResult();
                result.ChequeVatTotalizers = GetChequeVatTotalizers(chequeTask);
                return result;
            }

            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            // A zero order needs zero sums and discounts everywhere and at least one payment that
            // is neither prepay nor externally fiscalized; see IsZeroOrder.
            if (order != null && IsZeroOrder(chequeTask, order)) {
                LogInfo($"Order {chequeTask.OrderId} is zero order, skipping issuing a receipt");
                var result = GetCashRegisterData();
                result.ChequeVatTotalizers = GetChequeVatTotalizers(chequeTask);
                return result;
            }

            // A cheque is a prepay cheque when it lists any prepayment ids. This flag chooses the
            // guest-cache paths below and decides how refund data is saved.
            var isPrepay = chequeTask.PrepaymentIds.Count > 0;
            var orderLotteryState = TelsavelLottery.GetOrderLotteryState(chequeTask.OrderId, false);
            // In split mode, a guest who paid by e-invoice gets no receipt on a sale. A prepayment
            // record with HasEInvoice and document number 0 is still saved, so a later refund of
            // that prepayment is also skipped.
            if (isPrepay
                && !chequeTask.IsRefund
                && !chequeTask.IsProductRefund
                && orderLotteryState != null
                && (orderLotteryState.PaymentSplitMode == PaymentSplitMode.ByUsers ||
                    orderLotteryState.PaymentSplitMode == PaymentSplitMode.BySeparateReceipt)
                && orderLotteryState.SelectedGuestId.HasValue
                && orderLotteryState.HasEInvoiceByGuest.TryGetValue(orderLotteryState.SelectedGuestId.Value, out var hasGuestEInvoice) && hasGuestEInvoice) {
                LogInfo($"Order {chequeTask.OrderId} split mode={orderLotteryState.PaymentSplitMode}, guest {orderLotteryState.SelectedGuestId.Value} has EInvoice, skipping issuing a receipt");
                var result = GetCashRegisterData();
                result.ChequeVatTotalizers = GetChequeVatTotalizers(chequeTask);
                SaveOrderDataForRefund(chequeTask, true, 0, true);
                return result;
            } if (order != null && order.ResultSum > 0 && order.Payments.All(p => p.IsPrepay || p.IsFiscalizedExternally) && !isPrepay) {
                LogInfo("Order has full prepayment, skipping issuing a receipt");
                var result = BuildCashRegisterResult();
                result.ChequeVatTotalizers = GetChequeVatTotalizers(chequeTask);
                return result;
            }

            var cashPayments = chequeTask.CashPayment > 0m;
            var paymentTypeBasedCashPayments = false;

            // Register ids that start with CRED, which covers CRED_T4 and CRED_T6, mark the cheque
            // as needing a counteragent lookup.
            foreach (var cardPayment in chequeTask.CardPayments) {
                var isCreditPayment = cardPayment.PaymentRegisterId.StartsWith("CRED");
                paymentTypeBasedCashPayments |= isCreditPayment;
                cashPayments |= !isCreditPayment;
            }

            var mealVoucherPaymentName = GetMealVoucherPaymentName();

            IUser counteragent = null;
            // A counteragent is looked up only for cheques with a credit register payment and a
            // known order. Otherwise it stays null, and the CRED_T4 branch prints no
            // identification.
            if (paymentTypeBasedCashPayments && order != null) {
                // For a split prepay, the first prepayment of this cheque whose cached credit data
                // resolves to an existing user supplies the counteragent.
                if (isPrepay &&
                    orderLotteryState != null &&
                    (orderLotteryState.PaymentSplitMode == PaymentSplitMode.ByUsers ||
                     orderLotteryState.PaymentSplitMode == PaymentSplitMode.BySeparateReceipt) &&
                    orderLotteryState.SelectedGuestId.HasValue &&
                    orderLotteryState.CreditPaymentDataByGuest.TryGetValue(orderLotteryState.SelectedGuestId.Value, out var paymentsDataByGuest)) {

                    foreach (var prepaymentId in chequeTask.PrepaymentIds) {
                        if(paymentsDataByGuest.TryGetValue(prepaymentId, out var paymentData)) {
                            counteragent = PluginContext.Operations.TryGetUserById(paymentData.CounteragentUserId);
                            if (counteragent != null) {
                                break;
                            }
                        }
                    }

                    if (counteragent == null)
                        LogWarn($"Cannot find counteragent for guest {orderLotteryState.SelectedGuestId.Value}");

                } else {
                    // Each payment with credit additional data is looked up in turn, so the last
                    // such payment decides the counteragent, even when its lookup returns null.
                    foreach (var paymentItem in order.Payments) {
                        if (paymentItem.AdditionalData is CreditPaymentItemAdditionalData additionalData) {
                            var counteragentUserId = additionalData.CounteragentUserId;
                            counteragent = PluginContext.Operations.TryGetUserById(counteragentUserId);
                        }
                    }
                }
            }

            var lotteryCode = string.Empty;
            // Refunds never carry a lottery code. For sales, GetLotteryCodeForOrder both says
            // whether to print one and supplies it through lotteryCode.
            var fiscalLotteryCode = !chequeTask.IsRefund && TelsavelLottery.GetLotteryCodeForOrder(chequeTask.OrderId, isPrepay, out lotteryCode);

            // OpenReturn needs the device serial number, so it is read before the transaction
            // starts, and a missing one stops the refund.
            if (chequeTask.IsRefund) {
                ReadSerialNumber();
                if (string.IsNullOrEmpty(_serialNumber)) {
                    throw new DeviceException(DeviceError.WrongFiscalDocumentType, TelsavelResources.ErrorReadSerialNumber);
                }
            }

            // Filled by the split prepay refund path and passed to TryGetMealVoucherData, which
            // removes these ids from the guest cache.
            List<Guid> locallyCachedPrepaymentIdsToRemove = new List<Guid>();

            // Everything sent from here until EndTransaction belongs to one document. Both try
            // blocks below cancel it on failure.
            _driver.StartTransaction();

            try {
                // Text before the cheque goes through the fiscal path of PrintTextLines, so it
                // prints as numbered footer lines inside this transaction.
                if (chequeTask.TextBeforeCheque != null) {
                    PrintTextLines(chequeTask.TextBeforeCheque, true);
                }

                // The return document needs the original date and fiscal document number. They are
                // looked for in this order: dialogs for a product refund, then the stored
                // prepayment for a prepay, the live order, and the stored order state. The dialogs
                // are used last if anything is still missing.
                if (chequeTask.IsRefund) {
                    //09.03.2020 - изменил структуру возврата, добавил передачу параметров в любом случае,
                    //              предварительно подтягивая данные для возврата из БД по заказу, из созданных предоплат
                    //              или из диалогов запроса их у кассира
                    string refundDate = null;
                    int? refundFiscalDocumentNumber = null;
                    if (chequeTask.IsProductRefund) {
                        ShowRefundDateAndDocNumberDialogs(viewManager, out refundDate, out refundFiscalDocumentNumber);
                    } else if (isPrepay) {
                        if (orderLotteryState != null &&
                            (orderLotteryState.PaymentSplitMode == PaymentSplitMode.ByUsers ||
                             orderLotteryState.PaymentSplitMode == PaymentSplitMode.BySeparateReceipt) &&
                            orderLotteryState.SelectedGuestId.HasValue) {
                            if (orderLotteryState.CustomDataByGuest.TryGetValue(orderLotteryState.SelectedGuestId.Value,
                                    out var customDataDictionary) &&
                                customDataDictionary != null) {

                                foreach(var prepaymentId in chequeTask.PrepaymentIds) {
                                    if(customDataDictionary.ContainsKey(prepaymentId)) {
                                        locallyCachedPrepaymentIdsToRemove.Add(prepaymentId);
                                    } else {
                                        LogWarn(
                                            $"Cannot find saved custom data to return for prepayment {prepaymentId} of guest {orderLotteryState.SelectedGuestId}");
                                    }
                                }

                            } else {
                                LogWarn(
                                    $"Cannot find saved custom data to return for guest {orderLotteryState.SelectedGuestId}");
                            }
                        }

                        // The first stored prepayment of this cheque gives the date and number. If
                        // that prepayment was paid by e-invoice, the transaction is cancelled and
                        // no refund receipt is printed.
                        foreach (var prepaymentId in chequeTask.PrepaymentIds) {
                            var prepayment = _storage.TryGetPrepayment(prepaymentId);
                            if (prepayment == null) continue;
                            if (prepayment.HasEInvoice) {
                                LogInfo(
                                    $"Prepaiment {prepaymentId} for order {prepayment.OrderId} was payed with E-Invoice, skipping issuing receipt.");
                                _driver.CancelTransaction();
                                var result = BuildCashRegisterResult();
                                result.ChequeVatTotalizers = GetChequeVatTotalizers(chequeTask);
                                return result;
                            }
                            // Dates use the dMMyy pattern: day without a leading zero, then a
                            // two-digit month and a two-digit year.
                            refundDate = prepayment.OperationDate.ToString("dMMyy");
                            refundFiscalDocumentNumber = prepayment.FiscalDocumentNumber;
                            break;
                        }

                        if (refundDate == null) {
                            LogWarn("Cannot find refund date for prepay.");
                        }

                        if(refundFiscalDocumentNumber == null) {
                            LogWarn("Cannot find refund fiscal document number for prepay.");
                        }

                    } else if (order != null) {
                        // A live order gives its close time and its first fiscal cheque number. A
                        // null close time or an empty number list leaves a value null, which sends
                        // the cashier to the dialogs.
                        refundDate = order.CloseTime?.ToString("dMMyy");
                        refundFiscalDocumentNumber = order.FiscalChequeNumbers.FirstOrDefault();
                    } else {
                        // Without a live order, the record saved by SaveOrderDataForRefund is the
                        // fallback.
                        var orderEntity = _storage.TryGetOrderState(chequeTask.OrderId);
                        if (orderEntity == null) {
                            LogWarn($"Error getting order {chequeTask.OrderId} data for refund from storage, need user input for order data.");
                        } else {
                            refundDate = orderEntity.OrderDate.ToString("dMMyy");
                            refundFiscalDocumentNumber = orderEntity.FiscalDocumentNumber;
                        }
                    }

                    // The dialogs fill both values together, overwriting any value already found,
                    // and throw Cancelled if the cashier dismisses either one.
                    if(string.IsNullOrEmpty(refundDate) || refundFiscalDocumentNumber == null) {
                        ShowRefundDateAndDocNumberDialogs(viewManager, out refundDate, out refundFiscalDocumentNumber);
                    }

                    // refundFiscalDocumentNumber has a value here, because either a source above
                    // or the dialogs supplied it.
                    _driver.OpenReturn(string.Format(TelsavelResources.ReturnOnOrdetWithNumFormat, chequeTask.OrderNumber), refundFiscalDocumentNumber.Value, refundDate, _serialNumber);
                }
            } catch (Exception) {
                _driver.CancelTransaction();
                throw;
            }

            // These stay null when the driver returns no data or the data does not parse; the
            // result then has no document or session number.
            int? docNumber = null;
            int? receiptNumber = null;
            int? sessionNumber = null;

            try {
                LogInfo("DoCheque Add Sales");
                // Full-discount lines are left out of refunds. Zero-price lines are left out
                // unless PrintZeroPricePositions is set or the line is a full discount.
                foreach (var sale in chequeTask.Sales) {
                    // пропускаем полную скидку
                    if(IsFullDiscountSale(sale) && chequeTask.IsRefund) continue;
                    // пропускаем кассу (нулевую позицию)
                    if(sale.Price.GetValueOrDefault() == 0 && !Settings.PrintZeroPricePositions.Value && !IsFullDiscountSale(sale)) continue;

                    // The department comes from the sale's tax id, and the name has its
                    // unsupported characters replaced before sending.
                    var department = GetSaleVatDepartment(sale);
                    var itemName = ValidateItemName(sale.Name);

                    // Each printed line is first added at full price. A 100 percent discount is
                    // then followed by AddFullDiscountSale with the same values; otherwise a
                    // non-zero line discount follows as AddDiscount.
                    _driver.AddSale(sale.Code, department, sale.Price.GetValueOrDefault(), itemName, sale.Amount.GetValueOrDefault(), chequeTask.IsRefund);

                    if(IsFullDiscountSale(sale)) {
                        _driver.AddFullDiscountSale(sale.Code, department, sale.Price.GetValueOrDefault(), itemName, sale.Amount.GetValueOrDefault(), chequeTask.IsRefund);
                    } else {
                        if (sale.DiscountSum.GetValueOrDefault() != 0) {
                            _driver.AddDiscount(sale.DiscountSum.GetValueOrDefault());
                        }
                    }
                    // A line markup is added whenever it is non-zero, including on full-discount
                    // lines.
                    if (sale.IncreaseSum.GetValueOrDefault() != 0) {
                        _driver.AddIncrease(sale.IncreaseSum.GetValueOrDefault());
                    }
                }

                LogInfo("DoCheque Add Price Modifiers");
                // The order-level discount and markup are applied to the subtotal after all lines,
                // each only when non-zero.
                if (chequeTask.DiscountSum.GetValueOrDefault() != 0) {
                    _driver.AddSubtotalDiscount(chequeTask.DiscountSum.GetValueOrDefault());
                }
                if (chequeTask.IncreaseSum.GetValueOrDefault() != 0) {
                    _driver.AddSubtotalIncrease(chequeTask.IncreaseSum.GetValueOrDefault());
                }

                // The lottery code is sent after the price modifiers and before the subtotal.
                if (fiscalLotteryCode) {
                    LogInfo("DoCheque Add lotteryCode: $" + lotteryCode);
                    _driver.AddLotteryCode(lotteryCode);
                }

                LogInfo("DoCheque Add Payments");
                // The subtotal closes the sales part; text after the cheque and all payments
                // follow it.
                _driver.PrintSubtotal();

                if (chequeTask.TextAfterCheque != null) {
                    PrintTextLines(chequeTask.TextAfterCheque, true);
                }

                // hasNonCashPayments decides below whether a zero cash payment is needed so the
                // payment part is not empty.
                var hasNonCashPayments = chequeTask.CardPayments.Any();
                var mealVoucherChequePayments = new List<ChequePayment>();

                foreach (var cardPayment in chequeTask.CardPayments) {
                    // Payments on the default non-cash type skip the register mapping. The meal
                    // voucher type, matched by name, is collected for voucher handling; any other
                    // goes to the card register.
                    if (cardPayment.IsDefaultNonCash) {
                        if (cardPayment.Name == mealVoucherPaymentName) {
                            mealVoucherChequePayments.Add(cardPayment);
                        } else {
                            _driver.AddCardPayment(cardPayment.Sum);
                        }
                    } else {
                        // Mapped payments go to the driver call of their register. An unknown
                        // register id aborts the cheque with WrongPaymentTypeId.
                        switch (cardPayment.PaymentRegisterId) {
                            case ChequePaymentRegister:
                                _driver.AddChequePayment(cardPayment.Sum);
                                break;
                            case CardPaymentRegister:
                                _driver.AddCardPayment(cardPayment.Sum);
                                break;
                            case BancPaymentRegister:
                                _driver.AddAtmPayment(cardPayment.Sum);
                                break;
                            case CredPaymentRegister:
                                // With a counteragent, its accounting reason code, or else its
                                // taxpayer id, is printed and function 39 is called before the
                                // credit payment. If both are empty, ErrorNoFiscalData is thrown.
                                if (counteragent != null) {
                                    string counteragentInfo = null;
                                    if (!string.IsNullOrEmpty(counteragent.AccountingReasonCode)) {
                                        counteragentInfo = counteragent.AccountingReasonCode;
                                        LogInfo("User " + counteragent.Name + " codice fiscale=" + counteragentInfo);
                                    } else {
                                        counteragentInfo = counteragent.TaxpayerId;
                                        LogInfo("User " + counteragent.Name + " Partita IVA=" + counteragentInfo);
                                    }

                                    if (string.IsNullOrEmpty(counteragentInfo)) {
                                        throw new DeviceException(string.Format(TelsavelResources.ErrorNoFiscalData, counteragent.Name));
                                    }

                                    _driver.PrintText(counteragentInfo);
                                    _driver.Func(CorporateDiningInvoiceFunc);
                                }
                                // The taxpayer id passed here does not depend on the printed
                                // value, and it is null when no counteragent was found.
                                _driver.AddCreditPayment(cardPayment.Sum, counteragent?.TaxpayerId, 4);
                                break;
                            // T1 and T3 vouchers are not paid here; they are collected and sent
                            // together after the loop.
                            case T1PaymentRegister:
                            case T3PaymentRegister:
                                mealVoucherChequePayments.Add(cardPayment);
                                break;
                            case MultiUseRegister:
                                _driver.AddCreditPayment(cardPayment.Sum, counteragent?.TaxpayerId, 6);
                                break;
                            default:
                                throw new DeviceException(DeviceError.WrongPaymentTypeId, TelsavelResources.ErrorWrongPaymentId);
                        }
                    }
                }

                // Voucher payments need the order to read their custom data, so a cheque without a
                // found order fails here.
                if (mealVoucherChequePayments.Count > 0) {
                    if (order == null) {
                        LogError("Order is null, cannot find mealVoucherData");
                        throw new DeviceException(TelsavelResources.VoucherPaymentInfoMissingError);
                    }

                    if (mealVoucherChequePayments.Count > 1) {
                        LogWarn($"Voucher payments in cheque task count = {mealVoucherChequePayments.Count}");
                    }

                    // Only the first voucher payment sets the type for all vouchers: 1 for a
                    // default non-cash or TICK_T1 payment, 3 for TICK_T3. Extra voucher payments
                    // are only logged.
                    var mappedItemType = mealVoucherChequePayments.First();
                    var itemType = mappedItemType.IsDefaultNonCash
                        ? 1
                        : mappedItemType.PaymentRegisterId == T1PaymentRegister
                            ? 1
                            : 3;

                    // Each VoucherPaymentInfo becomes one AddVoucherPayment with its value, its
                    // count and the chosen type. The amounts sent come from the custom data, not
                    // from the cheque payment sums.
                    var mealVoucherDataList = TryGetMealVoucherData(order, isPrepay, orderLotteryState, locallyCachedPrepaymentIdsToRemove);
                    if (mealVoucherDataList.Count == 0) {
                        LogWarn($"Cannot find meal voucher payments in order {order?.Id}");
                    }

                    foreach (var mealVoucherData in mealVoucherDataList) {
                        if (mealVoucherData.GuestId.HasValue) {
                            LogInfo($"driver.AddVoucherPayment value={mealVoucherData.Value}, count={mealVoucherData.Count}, paymentRegisterId={itemType}, guest id={mealVoucherData.GuestId}");
                        } else {
                            LogInfo($"driver.AddVoucherPayment value={mealVoucherData.Value}, count={mealVoucherData.Count}, paymentRegisterId={itemType}");
                        }
                        _driver.AddVoucherPayment(mealVoucherData.Value, mealVoucherData.Count, itemType);
                    }
                }
                // Cash is added last. With no cash and no other payment, a zero cash payment is
                // still sent, so every receipt has at least one payment.
                if (chequeTask.CashPayment != 0) {
                    _driver.AddCashPayment(chequeTask.CashPayment);
                } else if (!hasNonCashPayments) {
                    _driver.AddCashPayment(0);
                }

                // EndTransaction closes the document, and its Data text is parsed for the document
                // and session numbers.
                var data = _driver.EndTransaction();
                if (data != null && !string.IsNullOrEmpty(data.Data)) {
                    if (ResponseParser.TryParseChequeData(data.Data, out var value)) {
                        receiptNumber = value.documentNumber;
                        sessionNumber = value.sessionNumber;
                        if (receiptNumber != null && sessionNumber != null) {
                            // The stored number combines both values; for example, session 12 and
                            // receipt 34 give 12 * 10000 + 34 = 120034. It is saved for refunds
                            // only on sales, never on refunds.
                            docNumber = sessionNumber.Value * 10000 + receiptNumber;
                            if (!chequeTask.IsRefund && !chequeTask.IsProductRefund) {
                                SaveOrderDataForRefund(chequeTask, isPrepay, docNumber.Value, false);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // Any failure after the sales part starts cancels the transaction and then tries
                // Reset. A failing reset is only logged, so the original exception is the one
                // rethrown.
                LogError("DoCheque error: " + e.Message);

                _driver.CancelTransaction();
                try {
                    _driver.Reset();
                    LogInfo("DoCheque - reset document");
                } catch (Exception) {
                    LogInfo("DoCheque - Failed to reset document");
                }
                throw;
            }
            // VAT totals are computed from the task rather than read from the device.
            var cashRegisterResult = BuildCashRegisterResult(docNumber, sessionNumber);
            cashRegisterResult.ChequeVatTotalizers = GetChequeVatTotalizers(chequeTask);

            // After a prepay cheque, the lottery payment screen is refreshed with the order's
            // payments and the current split state.
            if (isPrepay && order != null) {
                var mappings = PluginContext.Operations.TryGetCashRegisterInfoById(DeviceId)?.PaymentTypeToFiscalRegisterPaymentTypeIds;
                TelsavelLottery.PaymentScreenUpdated(
                    chequeTask.OrderId,
                    order.Payments,
                    orderLotteryState?.PaymentSplitMode,
                    chequeTask,
                    viewManager,
                    mappings,
                    orderLotteryState?.SelectedGuestId,
                    orderLotteryState?.HasEInvoiceByGuest);
            }

            return cashRegisterResult;
        }

        /// <summary>
        /// Stores what a later refund needs. A prepay saves one PrepaymentEntity per prepayment id;
        /// otherwise one OrderEntity is saved. Each holds the combined document number and the
        /// operation time, and storage errors are only logged, so they never fail a printed
        /// receipt.
        /// </summary>
        private void SaveOrderDataForRefund(ChequeTask chequeTask, bool isPrepay, int fiscalSessionAndDocumentNumber, bool hasEInvoice) {
            if(isPrepay) {

                foreach(var prepaymentId in chequeTask.PrepaymentIds) {
                    try {
                        var prepaymentEntity = new PrepaymentEntity {
                            OrderId = chequeTask.OrderId,
                            FiscalDocumentNumber = fiscalSessionAndDocumentNumber,
                            OperationDate = chequeTask.OperationTime,
                            PrepaymentId = prepaymentId,
                            HasEInvoice = hasEInvoice
                        };
                        _storage.InsertOrUpdate(prepaymentEntity);
                    } catch (Exception e) {
                        LogError("Error saving order data to storage: " + e.Message);
                    }
                }

            } else {
                try {
                    var orderEntity = new OrderEntity {
                        OrderId = chequeTask.OrderId,
                        FiscalDocumentNumber = fiscalSessionAndDocumentNumber,
                        OrderDate = chequeTask.OperationTime
                    };
                    _storage.InsertOrUpdate(orderEntity);
                } catch (Exception e) {
                    LogError("Error saving order data to storage: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Asks the cashier for the original receipt date and then its document number. Cancelling
        /// either dialog cancels the open transaction and throws Cancelled.
        /// </summary>
        private void ShowRefundDateAndDocNumberDialogs(IViewManager viewManager, out string refundDate, out int? refundFiscalDocumentNumber) {
            var dialogResult = (NumberInputDialogResult)viewManager.ShowInputDialog(TelsavelResources.RefundDateTimeTitle, InputDialogTypes.Number);
            if (dialogResult == null) {
                _driver.CancelTransaction();
                throw new DeviceException(DeviceError.Cancelled, TelsavelResources.OperationCancelled);
            }

            // The entered number is truncated to an integer and written with no separators or
            // padding.
            refundDate = ((int)dialogResult.Number).ToString(CultureInfo.InvariantCulture);

            dialogResult = (NumberInputDialogResult)viewManager.ShowInputDialog(TelsavelResources.RefundReceiptNumberTitle, InputDialogTypes.Number);
            if (dialogResult == null) {
                _driver.CancelTransaction();
                throw new DeviceException(DeviceError.Cancelled, TelsavelResources.OperationCancelled);
            }
            refundFiscalDocumentNumber = (int)dialogResult.Number;
        }

        /// <summary>
        /// True only when the task total, every sale sum, every line discount and the order
        /// discount are zero, and at least one payment is neither prepay nor externally fiscalized.
        /// An order with no payments, or a null task DiscountSum, gives false.
        /// </summary>
        private bool IsZeroOrder(ChequeTask chequeTask, IOrder order) {
            return chequeTask.ResultSum == 0
                   && chequeTask.Sales.All(s => s.Sum == null || s.Sum == 0)
                   && chequeTask.Sales.All(s => s.DiscountSum == null || s.DiscountSum == 0)
                   && !order.Payments.All(p => p.IsPrepay || p.IsFiscalizedExternally)
                   && chequeTask.DiscountSum == 0;
        }

        /// <summary>
        /// The tax id is the department number; for example, "5" gives department 5, while an empty
        /// or non-numeric id falls back to department 1.
        /// </summary>
        private static int GetSaleVatDepartment(ChequeSale sale) {
            return string.IsNullOrEmpty(sale.TaxId) || !int.TryParse(sale.TaxId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var taxId) ? 1 : taxId;
        }

        /// <summary>
        /// Groups sales by department. Each group keeps the rate and taxability of its first sale
        /// and adds up Sum, with null counting as 0.
        /// </summary>
        private static List<CashRegisterVatData> GetChequeVatTotalizers(ChequeTask chequeTask) {
            var vatList = new List<CashRegisterVatData>();
            foreach (var sale in chequeTask.Sales) {
                var vatDepartment = GetSaleVatDepartment(sale).ToString(CultureInfo.InvariantCulture);
                var vat = sale.Vat ?? 0;
                var saleVat = vatList.FirstOrDefault(item => item.TaxId == vatDepartment);
                if (saleVat == null) {
                    saleVat = new CashRegisterVatData(vatDepartment, sale.IsTaxable, false, vat, $"vat {vat}%") {
                        HaveTaxableSum = true,
                        TaxableSum = 0
                    };
                    vatList.Add(saleVat);
                }
                saleVat.TaxableSum += sale.Sum ?? 0;
            }

            foreach (var vat in vatList) {
                vat.HaveTaxAmount = true;
                // Tax is taken out of a VAT-inclusive sum: 22 percent on 122.00 gives 22 * 122 /
                // 122 = 22.00. The result is rounded to cents away from zero.
                vat.TaxAmount = Math.Round(vat.TaxPercent * vat.TaxableSum / (100 + vat.TaxPercent), 2, MidpointRounding.AwayFromZero);
            }
            return vatList;
        }

        /// <summary>
        /// Sends nothing to the device; it returns only the serial number.
        /// </summary>
        public CashRegisterResult GetCashRegisterData() => BuildCashRegisterResult();

        /// <summary>
        /// Prints the host's Z report markup on the report printer. The register's own Z report
        /// runs through DirectIo instead.
        /// </summary>
        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager) {
            LogInfo("DoZReport");

            PrintReport(zReport: true);

            return BuildCashRegisterResult();
        }

        /// <summary>
        /// Returns an empty status; nothing is queried from the device.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task) {
            return new CashRegisterStatus();
        }

        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager) {
            LogInfo("DoXReport");

            PrintReport(zReport: false);

            return BuildCashRegisterResult();
        }

        /// <summary>
        /// Prints a non-fiscal document in its own transaction. On failure the transaction is
        /// cancelled and a reset is tried before rethrowing.
        /// </summary>
        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier) {
            try {
                PrintTextLines(task.Document.Markup, false);
            } catch (Exception) {
                _driver.CancelTransaction();
                try {
                    _driver.Reset();
                } catch (Exception) {
                    LogInfo("PrintText - Failed to reset document");
                }
                throw;
            }

            return BuildCashRegisterResult();
        }

        /// <summary>
        /// Results carry the serial number and the optional document and session numbers; the first
        /// three constructor values are always null here.
        /// </summary>
        private CashRegisterResult BuildCashRegisterResult(int? documentNumber = null,
            int? sessionNumber = null) {
            ReadSerialNumber();
            return new CashRegisterResult(
                null,
                null,
                null,
                string.IsNullOrEmpty(_serialNumber) ? null : _serialNumber,
                documentNumber,
                sessionNumber);
        }

        /// <summary>
        /// Finds this device among the host's points of sale. If it is not configured there, or no
        /// report printer exists, the report is skipped with a warning.
        /// </summary>
        private void PrintReport(bool zReport) {
            var cashRegisterInfo = PluginContext.Operations
                .GetHostTerminalPointsOfSale()
                .FirstOrDefault(item => item.CashRegister?.Id == DeviceId)
                ?.CashRegister;
            if (cashRegisterInfo == null) {
                LogWarn("Cash register not configured");
                return;
            }

            try {
                var printer = PluginContext.Operations.GetReportPrinter();
                if (printer == null) {
                    LogWarn("Report Printer not configured");
                    return;
                }

                // The Z or X markup is built for this register's configuration before printing
                // starts.
                var doc = PluginContext.Operations.GetReportMarkupById(zReport ? "Z_REPORT" : "X_REPORT", cashRegisterInfo);

                // Printing runs on a pool thread and is not awaited. The caller returns before the
                // report is printed, and print failures are only logged there.
                System.Threading.Tasks.Task.Run(() => {
                    if (!PluginContext.Operations.Print(printer, doc, false)) {
                        LogWarn("Failed to print report");
                    }
                    LogInfo("PrintReport printed");
                });

            } catch (Exception e) {
                LogError("Failed to print report: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Opening a session, pay-in and pay-out send nothing to the device and only return the
        /// register data.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager) {
            return BuildCashRegisterResult();
        }
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager) {
            LogInfo($"DoPayIn(sum={task.Sum}) - braratro internal operation");
            return BuildCashRegisterResult();
        }

        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager) {
            LogInfo($"DoPayOut(sum={task.Sum}) - braratro internal operation");
            return BuildCashRegisterResult();
        }

        /// <summary>
        /// Opens drawer 1. IsDrawerOpened always reports a closed drawer, because no drawer state
        /// is read.
        /// </summary>
        public void OpenDrawer(IUser cashier, IViewManager viewManager) {
            _driver.OpenDrawer(1);
        }

        public bool IsDrawerOpened() {
            return false;
        }

        /// <summary>
        /// Advertises the two register report commands that DirectIo accepts; no electronic journal
        /// query is offered.
        /// </summary>
        public QueryInfoResult GetQueryInfo() {
            LogInfo("Get Query Info");
            return new QueryInfoResult {
                SupportedCommands =
                    new List<SupportedCommand> {
                        new SupportedCommand(PrintZReportCommandName, TelsavelResources.FiscalRegisterZReport),
                        new SupportedCommand(PrintXReportCommandName, TelsavelResources.FiscalRegisterXReport)
                    },
                CapQueryElectronicJournalByLastSession = false
            };
        }

        /// <summary>
        /// Runs a command advertised by GetQueryInfo. Any other name does nothing and returns an
        /// empty message.
        /// </summary>
        public DirectIoResult DirectIo(DirectIoTask task, IUser cashier) {
            if (task == null) {
                throw new ArgumentNullException(nameof(task));
            }

            LogInfo("DirectIo command=" + task.Command.Name);

            if (task.Command.Name == PrintZReportCommandName) {
                PrintZReportOnCashRegister();
                return new DirectIoResult(new Document(), TelsavelResources.ZReportPrinted);
            }

            if (task.Command.Name == PrintXReportCommandName) {
                PrintXReportOnCashRegister();
                return new DirectIoResult(new Document(), TelsavelResources.XReportPrinted);
            }

            return new DirectIoResult(new Document(), string.Empty);
        }

        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task) {
            LogInfo("CheckFfd12Marking not supported");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Prints the Z report on the register itself, unlike DoZReport, which uses the host's
        /// report printer.
        /// </summary>
        public void PrintZReportOnCashRegister() {
            LogInfo(PrintZReportCommandName);
            _driver.PrintZReport();
        }

        public void PrintXReportOnCashRegister() {
            LogInfo(PrintXReportCommandName);
            _driver.PrintXReport();
        }

        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager) {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Clears the customer display by writing a space on each of its two lines.
        /// </summary>
        public void CustomerDisplayIdle(TimeSpan timeToIdle) {
            _driver.DisplayText(" " + Environment.NewLine + " ");
        }

        /// <summary>
        /// The top-left and bottom-left texts are shown as two lines separated by a newline.
        /// </summary>
        public void CustomerDisplayText(CustomerDisplayTextTask task) {
            _driver.DisplayText(task.TopLeft + Environment.NewLine + task.BottomLeft);
        }

        /// <summary>
        /// Reports barcode, QR code and text printing, the font widths used for cutting lines, and
        /// no logo or cancellation support.
        /// </summary>
        public CashRegisterDriverParameters GetCashRegisterDriverParameters() {
            return new CashRegisterDriverParameters {
                CanPrintBarcode = true,
                CanPrintLogo = false,
                CanPrintQRCode = true,
                CanPrintText = true,
                Font0Width = _font0Width,
                Font1Width = _font1Width,
                Font2Width = _font2Width,
                IsCancellationSupported = false,
                ZeroCashOnClose = true,
            };
        }

        /// <summary>
        /// Turns markup elements into driver calls. In fiscal use it prints inside the caller's
        /// transaction, and each text line becomes a numbered footer line. In non-fiscal use it
        /// opens and ends its own transaction and groups output into BeginNonFiscal and
        /// EndNonFiscal blocks.
        /// </summary>
        private void PrintTextLines(XElement xElement, bool isFiscal) {
            if (!isFiscal) {
                _driver.StartTransaction();
            }
            LogInfo("Text Print start:" + Environment.NewLine + xElement);

            // Tracks whether a non-fiscal block is open. A block is opened only before the first
            // printed element, so an empty document sends no block.
            bool beginNonFiscalPrinted = false;
            // Footer numbering restarts at 1 on each call; three text lines print as footers 1, 2
            // and 3.
            int footerLineIndex = 1;
            foreach (var element in xElement.Elements()) {
                int fontWidth = _font0Width;
                var doubleHeight = false;

                // Elements with empty text are skipped, except pagecut, which has no text.
                if (!string.IsNullOrEmpty(element.Value) || element.Name.LocalName == "pagecut") {
                    var elementName = element.Name.LocalName;
                    var elementAttr = element.HasAttributes ? element.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value) : new Dictionary<string, string>();
                    var elementData = element.Value;

                    switch (element.Name.LocalName) {
                        // In non-fiscal text a page cut only closes the open block, so the next
                        // element starts a new one. Fiscal documents ignore it.
                        case "pagecut":
                            if (isFiscal) {
                                LogWarn("Page cut not supported in fiscal documents");
                                break;
                            }

                            if (!isFiscal) {
                                if (beginNonFiscalPrinted) {
                                    _driver.EndNonFiscal();
                                    beginNonFiscalPrinted = false;
                                }
                            }
                            break;
                        case "logo":
                            LogWarn("Image printing not supported");
                            break;
                        case "barcode":
                            BarcodeType barcodeType;
                            // Thirteen or eight digits with a valid check digit print as EAN-13 or
                            // EAN-8, for example 1234567890128 or 12345670. Anything else prints
                            // as Code39.
                            if (elementData.Length == 13 && ValidateChecksum_Ean13(elementData)) {
                                barcodeType = BarcodeType.Ean13;
                            } else if (elementData.Length == 8 && ValidateChecksum_Ean8(elementData)) {
                                barcodeType = BarcodeType.Ean8;
                            } else {
                                barcodeType = BarcodeType.Code39;
                            }
                            if (!isFiscal && !beginNonFiscalPrinted) {
                                _driver.BeginNonFiscal();
                                beginNonFiscalPrinted = true;
                            }
                            _driver.PrintBarcode(barcodeType, elementData);
                            break;
                        case "qrcode":
                            // Size and correction come from the attributes through the lookup
                            // tables. They default to 10 and 0 when absent or unknown.
                            var qrSize = elementAttr.ContainsKey("size")
                                ? GetQrSize(elementAttr["size"])
                                : DefaultSize;
                            var qrCorrection = elementAttr.ContainsKey("correction")
                                ? GetQrCorrectionLevel(elementAttr["correction"])
                                : DefaultCorrection;
                            if (!isFiscal && !beginNonFiscalPrinted) {
                                _driver.BeginNonFiscal();
                                beginNonFiscalPrinted = true;
                            }
                            _driver.PrintQrCode(elementData, qrSize, qrCorrection);
                            break;
                        case "f1":
                        case "f2":
                        case "f0":
                        default:
                            // f2 and f1 use their own width and double height. f0 and any unknown
                            // element name print at the f0 width in normal height.
                            fontWidth = elementName.Equals("f2") ? _font2Width : (elementName.Equals("f1") ? _font1Width : _font0Width);
                            // Text is cut into chunks of the font width without word wrapping, and
                            // then unsupported characters are replaced. For example, 45 characters
                            // at width 40 give one line of 40 and one of 5.
                            var lines = SplitWithLength(elementData, fontWidth).Select(ValidateNonFiscalText);
                            doubleHeight = elementName.Equals("f1", StringComparison.InvariantCulture) ||
                                           elementName.Equals("f2", StringComparison.InvariantCulture);

                            if (!isFiscal && !beginNonFiscalPrinted) {
                                _driver.BeginNonFiscal();
                                beginNonFiscalPrinted = true;
                            }

                            foreach (var line in lines) {
                                // Double height is not passed to footer lines.
                                if (isFiscal) {
                                    _driver.PrintFooter(footerLineIndex++, line);
                                } else {
                                    _driver.PrintText(line, doubleHeight);
                                }
                            }
                            break;
                    }
                }
            }

            // The last open block is closed before the transaction ends.
            if (!isFiscal) {
                if (beginNonFiscalPrinted) {
                    _driver.EndNonFiscal();
                    beginNonFiscalPrinted = false;
                }
            }

            if (!isFiscal) {
                _driver.EndTransaction();
            }
        }

        /// <summary>
        /// A serial number in the settings wins over the driver's, with a warning when the two
        /// differ. If neither is set, the field stays empty and the next call tries again.
        /// </summary>
        private void ReadSerialNumber() {
            if(!string.IsNullOrEmpty(_serialNumber)) {
                return;
            }
            var driverSerialNumber = _driver.SerialNumber;
            if (!string.IsNullOrEmpty(Settings.SerialNumber.Value)) {
                if (!string.IsNullOrEmpty(driverSerialNumber) && driverSerialNumber != Settings.SerialNumber.Value) {
                    LogWarn("Serial number in device settings (" + Settings.SerialNumber.Value + ") overrides serial number from driver (" + driverSerialNumber + ")");
                }
                _serialNumber = Settings.SerialNumber.Value;
            } else if (!string.IsNullOrEmpty(driverSerialNumber)) {
                _serialNumber = driverSerialNumber;
            }
        }

        /// <summary>
        /// Unknown correction names fall back to 0. The lookup is case-sensitive, so "Low" counts
        /// as unknown.
        /// </summary>
        private static int GetQrCorrectionLevel(string correction) {
            return QrCodeCorrectionToValue.ContainsKey(correction)
                ? QrCodeCorrectionToValue[correction]
                : DefaultCorrection;
        }

        /// <summary>
        /// Unknown size names fall back to 10, the same value as "normal".
        /// </summary>
        private static int GetQrSize(string size) {
            return QrCodeSizeToValue.ContainsKey(size) ? QrCodeSizeToValue[size] : DefaultSize;
        }

        /// <summary>
        /// Each log line is prefixed with the device name and id, so entries from several registers
        /// can be told apart.
        /// </summary>
        private void LogError(string message) {
            PluginContext.Log.ErrorFormat(
                "Device: '{0} ({1})' {2}", DeviceName, DeviceId, message);
        }

        private void LogWarn(string message) {
            PluginContext.Log.WarnFormat(
                "Device: '{0} ({1})' {2}", DeviceName, DeviceId, message);
        }

        private void LogInfo(string message) {
            PluginContext.Log.InfoFormat(
                "Device: '{0} ({1})' {2}", DeviceName, DeviceId, message);
        }

        /// <summary>
        /// Each state change also replaces the status message, which is empty by default, so
        /// GetDeviceInfo falls back to its resource text.
        /// </summary>
        private void SetState(State newState, string message = "") {
            _state = newState;
            _statusMessage = message;
        }

        /// <summary>
        /// Valid only for eight characters whose last one is a digit equal to the computed check
        /// digit.
        /// </summary>
        private static bool ValidateChecksum_Ean8(string data) {
            if (data.Length != 8 || !int.TryParse(data[7].ToString(), out var checkDigit)) {
                return false;
            }

            return checkDigit == CalculateChecksum_Ean8(data);
        }

        /// <summary>
        /// Computes the EAN-8 check digit over the first seven digits, weighting positions 1, 3, 5
        /// and 7 by 3 and the others by 1. It returns -1 for a wrong length or non-digit
        /// characters. For example, 1234567 gives 3+2+9+4+15+6+21 = 60, remainder 0, so the check
        /// digit is 0.
        /// </summary>
        private static int CalculateChecksum_Ean8(string data) {
            if (data.Length != 7 && data.Length != 8) {
                return -1;
            }

            if (data.Any(t => t < '0' || t > '9')) {
                return -1;
            }

            var sum = 0;
            for (var i = 6; i >= 0; i--) {
                var t = data[i] - '0';
                if ((i & 1) == 1) // parity
                {
                    sum += t;
                } else {
                    sum += t * 3;
                }
            }

            var mod = sum % 10;
            return mod != 0 ? 10 - mod : 0;
        }

        /// <summary>
        /// Valid only for thirteen characters whose last one is a digit equal to the computed check
        /// digit.
        /// </summary>
        private static bool ValidateChecksum_Ean13(string data) {
            if (data.Length != 13 || !int.TryParse(data[12].ToString(), out var checkDigit)) {
                return false;
            }

            return checkDigit == CalculateChecksum_Ean13(data);
        }

        /// <summary>
        /// Computes the EAN-13 check digit over the first twelve digits, weighting even positions
        /// by 3 and odd positions by 1. It returns -1 for a wrong length or non-digit characters.
        /// For example, 123456789012 sums to 92, remainder 2, so the check digit is 10 - 2 = 8.
        /// </summary>
        private static int CalculateChecksum_Ean13(string data) {
            if (data.Length != 12 && data.Length != 13) {
                return -1;
            }

            if (data.Any(t => t < '0' || t > '9')) {
                return -1;
            }

            var sum = 0;
            for (var i = 11; i >= 0; i--) {
                var t = data[i] - '0';
                if ((i & 1) == 0) // parity
                {
                    sum += t;
                } else {
                    sum += t * 3;
                }
            }

            var mod = sum % 10;
            return mod != 0 ? 10 - mod : 0;
        }

        /// <summary>
        /// Lazily yields consecutive pieces of at most len characters; the last piece may be
        /// shorter, and an empty source yields nothing. For example, "abcdefghij" with 4 gives
        /// abcd, efgh and ij.
        /// </summary>
        private static IEnumerable<string> SplitWithLength(string source, int len) {
            var offset = 0;
            while (offset < source.Length) {
                var currentLen = Math.Min(len, source.Length - offset);
                yield return source.Substring(offset, currentLen);
                offset += currentLen;
            }
        }

        /// <summary>
        /// Replaces each unsupported character and raises one host warning for each kind found. For
        /// example, "Fish, chips &amp; peas" becomes "Fish. chips - peas" with two warnings.
        /// </summary>
        private string ValidateItemName(string itemName) {
            var result = itemName;
            foreach (var p in ReplaceUnsupportedCharsDict) {
                if (itemName.Contains(p.Key)) {
                    LogWarn($"Unsupported character {p.Key} in item name \"{itemName}\"");
                    result = result.Replace(p.Key, p.Value);
                    PluginContext.Operations.AddWarningMessage(string.Format(
                        TelsavelResources.ErrorItemNameFormat, itemName, p.Key), TelsavelResources.PluginTelsavel);
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same replacements as ValidateItemName but without warnings, and is applied to
        /// every printed text line.
        /// </summary>
        private static string ValidateNonFiscalText(string source) {
            return ReplaceUnsupportedCharsDict.Aggregate(source,
                (current, value) => current.Replace(value.Key, value.Value));
        }

        /// <summary>
        /// A full discount is exactly 100 percent; a null Discount does not count.
        /// </summary>
        private static bool IsFullDiscountSale(ChequeSale sale) {
            return sale.Discount == 100;
        }

        /// <summary>
        /// A payment counts as a voucher when its type is mapped to TICK_T1 or TICK_T3, or when its
        /// payment system key is one of the four voucher keys. With no mappings, only the key
        /// decides.
        /// </summary>
        internal static bool IsVoucherPayment(IPaymentItem p, IReadOnlyList<IPaymentTypeToFiscalRegisterPaymentTypeId> mappings) {
            var paymentSystemKey = PluginContext.Operations.GetPaymentSystemKey(p.Type);

            var registerId = mappings?.FirstOrDefault(m => m.PaymentType.Id == p.Type.Id)
                ?.FiscalRegisterPaymentTypeId;

            return MealVoucherPaymentRegisterIds.Contains(registerId) ||
                   paymentSystemKey == TelsavelFiscalPlugin.MealVoucherPaymentKeyName ||
                   paymentSystemKey == TelsavelFiscalPlugin.QSavePaymentKeyName ||
                   paymentSystemKey == TelsavelFiscalPlugin.ArgenteaEVoucherPaymentKeyName ||
                   paymentSystemKey == TelsavelFiscalPlugin.ArgenteaVoucherPaymentKeyName;
        }

        /// <summary>
        /// Only a mapping to CRED_T4 counts; CRED_T6 and unmapped types do not.
        /// </summary>
        internal static bool IsCreditPayment(IPaymentItem p, IReadOnlyList<IPaymentTypeToFiscalRegisterPaymentTypeId> mappings) {
            var registerId = mappings?.FirstOrDefault(m => m.PaymentType.Id == p.Type.Id)
                ?.FiscalRegisterPaymentTypeId;
            return registerId == CredPaymentRegister;
        }
    }
}

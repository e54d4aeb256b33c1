/*
 * Runs the fiscal-printer plug-in end to end against the device and checks what the device
 * received, what it printed, the result numbers and what storage kept. Each test builds orders and
 * ChequeTasks, passes them to Ecr.DoCheque, then compares the exact command lines in
 * Device.Received. NewOrder registers orders with PluginContext.Operations so the plug-in can look
 * them up by id. Refund builds a task from an id alone, so a refund finds a registered order,
 * stored fiscal data, or neither and asks through the scripted ViewManager. Sale builds one
 * two-item receipt that totals 20.00 once its item and subtotal discounts and surcharges apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Xunit;

namespace Brarovo.Front.Api.TelsaLin.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so the constructor starts Ecr and opens storage
    /// once per test. Tests that expect fiscal number 10001 need the device's counters to start
    /// from zero each time.
    /// </summary>
    public class ChequeTests : EcrFixture
    {
        /// <summary>
        /// Operation time of every Sale task. As a refund reference date it is written as D011226:
        /// day, month and two-digit year.
        /// </summary>
        private static readonly DateTime Closed = new DateTime(2026, 12, 1, 20, 15, 0);
        /// <summary>
        /// Scripted dialogs: tests enqueue NumberInputDialogResult answers in Answers and read the
        /// titles shown from DialogTitles.
        /// </summary>
        private readonly ViewManager viewManager = new ViewManager();
        /// <summary>
        /// Reads back what the plug-in stored per order and per prepayment, or null where nothing
        /// was stored.
        /// </summary>
        private readonly Storage.Storage storage;

        public ChequeTests()
        {
            Ecr.Start();
            storage = new Storage.Storage();
        }

        [Fact]
        public void Sale_WithItemsDiscountAndSurcharge_PaidInCashAndByCard_StoresFiscalNumber_AndNextSaleGetsNextNumber()
        {
            // The register id CARD names the device command used for this payment type, as the
            // CARD line below shows.
            var card = PaymentType("Carta", "CARD");
            var order = NewOrder(20m, new PaymentItem { Type = card, Sum = 10 });
            var task = Sale(order, 20m, new ChequePayment { PaymentRegisterId = "CARD", Sum = 10 });
            task.CashPayment = 10;
            // The f0 line of the text after the receipt reaches the device as footer line EXTL,N1.
            task.TextAfterCheque = XElement.Parse("<doc><f0>Grazie</f0></doc>");

            var result = Ecr.DoCheque(task, viewManager, null);

            // Amounts go out in cents: 1600 + 450 - 100 + 50 - 50 + 50 = 2000, the 20.00 total.
            // The comma in the item name becomes a dot because commas separate parameters. The
            // pizza's quantity is sent as Q2, while the beer's quantity of 1 is left out. The
            // beer's own DiscountSum and IncreaseSum give COUP and ADDI, and the task's give COST
            // and ADDS. The card payment is sent before the cash.
            Assert.Equal(new[]
            {
                "PLUD,C[101],N1,P800,:Pizza. margherita,Q2;", "PLUD,C7,N2,P450,:Birra;", "COUP,V100;", "ADDI,V50;", "COST,V50;", "ADDS,V50;",
                "SUBT;", "EXTL,N1,:Grazie;", "CARD,V1000;", "CASH,V1000;"
            }, Device.Received);
            // Single shows the whole receipt, from the first sale line to the last payment, was
            // answered in one exchange with the device.
            var printout = Device.Printouts.Single();
            Assert.Matches(@"TOTALE COMPLESSIVO +20,00", printout);
            Assert.Contains("SCONTR. N. 0001 - 0001", printout);
            // 10001 matches the printed SCONTR. N. 0001 - 0001: the device's Z counter and its
            // receipt counter.
            Assert.Equal((10001, 1, "99MEX000001"), (result.DocumentNumber, result.SessionNumber, result.SerialNumber));
            // Two totalizers, as the two sales carry two tax ids: 1 with VAT 10 and 2 with VAT 22.
            Assert.Equal(2, result.ChequeVatTotalizers.Count);
            Assert.Single(PluginContext.Operations.WarningMessages);
            var stored = storage.TryGetOrderState(order.Id);
            // The stored date is the task's OperationTime.
            Assert.Equal((10001, Closed), (stored.FiscalDocumentNumber, stored.OrderDate));

            // A second receipt on the same device advances only the receipt counter, 0001 - 0002,
            // hence 10002.
            var next = NewOrder(20m, new PaymentItem { Type = card, Sum = 20 });
            Assert.Equal(10002, Ecr.DoCheque(Sale(next, 20m, new ChequePayment { PaymentRegisterId = "CARD", Sum = 20 }), viewManager, null).DocumentNumber);
            Assert.Equal(10002, storage.TryGetOrderState(next.Id).FiscalDocumentNumber);
        }

        [Fact]
        public void Prepayment_IsPrintedAndStoredAsPrepayment()
        {
            var prepayment = new PaymentItem { Type = PaymentType("Carta", "CARD"), Sum = 20, IsPrepay = true };
            var order = NewOrder(20m, prepayment);
            var task = Sale(order, 20m, new ChequePayment { PaymentRegisterId = "CARD", Sum = 20 });
            // Listing the payment's id in PrepaymentIds makes this a prepayment receipt. Its
            // fiscal data is stored under the prepayment, and nothing is stored under the order.
            task.PrepaymentIds.Add(prepayment.Id);

            Assert.Equal(10001, Ecr.DoCheque(task, viewManager, null).DocumentNumber);

            Assert.Null(storage.TryGetOrderState(order.Id));
            var stored = storage.TryGetPrepayment(prepayment.Id);
            Assert.Equal((order.Id, 10001, false), (stored.OrderId, stored.FiscalDocumentNumber, stored.HasEInvoice));
        }

        [Fact]
        public void NotPrinted_FullyPrepaidOrder_ZeroReceipt_EInvoiceOrder()
        {
            var card = PaymentType("Carta", "CARD");
            // Three cases where no receipt is printed: the order is fully covered by a prepayment,
            // the sale totals zero, or the order is listed in OrdersWithVatInvoice.
            var prepaid = NewOrder(20m, new PaymentItem { Type = card, Sum = 20, IsPrepay = true });
            var zero = NewOrder(0m, new PaymentItem { Type = card, Sum = 0 });
            var eInvoice = NewOrder(20m, new PaymentItem { Type = card, Sum = 20 });
            PluginContext.Operations.OrdersWithVatInvoice.Add(eInvoice.Id);
            // Built by hand because Sale always totals 20.00.
            var zeroTask = new ChequeTask { OrderId = zero.Id, DiscountSum = 0, Sales = { new ChequeSale { Code = "1", Name = "Acqua", Price = 0, Amount = 1, Sum = 0 } } };

            foreach (var task in new[] { Sale(prepaid, 20m), zeroTask, Sale(eInvoice, 20m) })
            {
                var result = Ecr.DoCheque(task, viewManager, null);
                // Each result carries the serial number but no document number.
                Assert.Equal(("99MEX000001", null), (result.SerialNumber, result.DocumentNumber));
            }
            // Not even a cancel command is sent here, unlike the failing payments further down.
            Assert.Empty(Device.Received);
        }

        [Fact]
        public void VouchersAndCredit_AreMappedFromPaymentTypes_WithCustomDataAndCounteragent()
        {
            var customer = new User { Name = "Rossi Srl", TaxpayerId = "IT01234567890" };
            PluginContext.Operations.Users.Add(customer);
            // Two groups of meal vouchers: 5.29 x 2 + 1.50 x 1 = 12.08, the payment's Sum. With
            // 5.00 on credit and 2.92 on gift card, the 20.00 is covered.
            var voucherData = "[{\"EmitentCode\":\"TR\",\"Value\":5.29,\"Count\":2},{\"EmitentCode\":\"TR\",\"Value\":1.5,\"Count\":1}]";
            var order = NewOrder(20m,
                new PaymentItem { Type = PaymentType("Ticket", "TICK_T1"), Sum = 12.08m, AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = voucherData } },
                new PaymentItem { Type = PaymentType("Credito", "CRED_T4"), Sum = 5, AdditionalData = new CreditPaymentItemAdditionalData { CounteragentUserId = customer.Id } },
                new PaymentItem { Type = PaymentType("Gift card", "CRED_T6"), Sum = 2.92m });
            var task = Sale(order, 20m,
                new ChequePayment { PaymentRegisterId = "TICK_T1", Sum = 12.08m },
                new ChequePayment { PaymentRegisterId = "CRED_T4", Sum = 5 },
                new ChequePayment { PaymentRegisterId = "CRED_T6", Sum = 2.92m });

            Assert.Equal(10001, Ecr.DoCheque(task, viewManager, null).DocumentNumber);

            // After the subtotal, the customer's tax id is printed, and FUNC,N39 marks the receipt
            // for an invoice, which prints as FATTURA / INVITO. The suffix of each register id
            // gives T. Both CRED lines carry the tax id, even the gift card's, which has no
            // counteragent of its own. Each voucher group becomes one TICK line with its unit
            // value in cents and its count in Q. The device adds V times Q: 529 x 2 + 150 = 1208.
            Assert.Equal(new[] { "PRNT,:IT01234567890;", "FUNC,N39;", "CRED,V500,CIT01234567890,T4;", "CRED,V292,CIT01234567890,T6;", "TICK,V529,Q2,T1;", "TICK,V150,Q1,T1;" },
                Device.Received.SkipWhile(line => line != "SUBT;").Skip(1));
            Assert.Contains("FATTURA / INVITO", Device.Printouts.Single());
        }

        [Fact]
        public void PaymentErrors_CancelTheReceipt()
        {
            var voucher = PaymentType("Ticket", "TICK_T3");
            var nobody = new User { Name = "Bianchi" };
            PluginContext.Operations.Users.Add(nobody);
            // Each case fails inside the plug-in before any sale line is sent. The four cases are
            // vouchers without CustomData, CustomData that does not parse, a credit customer with
            // no tax id, and a register id tied to no device command.
            var cases = new (PaymentItem payment, string register, string message)[]
            {
                (new PaymentItem { Type = voucher, Sum = 20 }, "TICK_T3", "Dati dei buoni pasto mancanti"),
                (new PaymentItem { Type = voucher, Sum = 20, AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = "{oops" } }, "TICK_T3", "Dati dei buoni pasto non validi"),
                (new PaymentItem { Type = PaymentType("Credito", "CRED_T4"), Sum = 20, AdditionalData = new CreditPaymentItemAdditionalData { CounteragentUserId = nobody.Id } }, "CRED_T4",
                    "Il cliente \"Bianchi\" non ha codice fiscale ne partita IVA"),
                (new PaymentItem { Type = PaymentType("Altro", "OTHER"), Sum = 20 }, "OTHER", "Tipo di pagamento non associato a un registro della stampante fiscale"),
            };

            foreach (var (payment, register, message) in cases)
            {
                var order = NewOrder(20m, payment);
                var e = Assert.Throws<DeviceException>(() => Ecr.DoCheque(Sale(order, 20m, new ChequePayment { PaymentRegisterId = register, Sum = 20 }), viewManager, null));
                Assert.Equal(message, e.Message);
                Assert.Null(storage.TryGetOrderState(order.Id));
            }
            // One cancel line, FUNC,N25, per failure is all the device receives.
            Assert.Equal(Enumerable.Repeat("FUNC,N25;", 4), Device.Received);
        }

        [Fact]
        public void LotteryCode_OfTheOrder_IsOnTheReceipt()
        {
            var order = NewOrder(20m, new PaymentItem { Type = PaymentType("Carta", "CARD"), Sum = 20 });
            // The lottery code is set on the order's lottery state, not on the task. It reaches
            // the device as LOTT with the code in C.
            TelsavelLottery.GetOrderLotteryState(order.Id).LotteryCode = "AB12CD34";

            Ecr.DoCheque(Sale(order, 20m, new ChequePayment { PaymentRegisterId = "CARD", Sum = 20 }), viewManager, null);

            Assert.Contains("LOTT,CAB12CD34;", Device.Received);
            Assert.Contains("CODICE LOTTERIA AB12CD34", Device.Printouts.Single());
        }

        [Fact]
        public void Refund_OfOrderTheHostHas_FromItsCloseTimeAndFiscalNumber()
        {
            // PaidOrder registers the order, so the refund finds its close time and fiscal number
            // on the host.
            var order = PaidOrder();
            order.CloseTime = Closed;
            order.FiscalChequeNumbers = new List<int> { 10001 };

            Assert.Equal(10001, Ecr.DoCheque(Refund(order.Id), viewManager, null).DocumentNumber);

            // NDCR carries the order number in its header text and the fiscal number padded to
            // eight digits (10001 gives 00010001). It also carries the close date as ddMMyy and
            // the serial number after >. Sale lines of a refund end with R.
            Assert.Equal(new[] { "NDCR,:Reso ordine n. 7,N00010001,D011226,>99MEX000001;", "PLUD,C[101],N1,P800,:Pizza. margherita,Q2,R;" }, Device.Received.Take(2));
            Assert.Contains("TOTALE RESO", Device.Printouts.Single());
            // A refund stores nothing for the order.
            Assert.Null(storage.TryGetOrderState(order.Id));
        }

        [Fact]
        public void Refund_OfOrderTheHostNoLongerHas_FromStoredFiscalData()
        {
            // No order is registered with this id, so the stored entity gives the reference: 30012
            // on 9 November becomes N00030012 and D091126.
            var orderId = Guid.NewGuid();
            storage.InsertOrUpdate(new Storage.OrderEntity { OrderId = orderId, FiscalDocumentNumber = 30012, OrderDate = new DateTime(2026, 11, 9) });

            Ecr.DoCheque(Refund(orderId), viewManager, null);

            Assert.Equal("NDCR,:Reso ordine n. 7,N00030012,D091126,>99MEX000001;", Device.Received.First());
        }

        [Fact]
        public void Refund_OfPrepayment_FromStoredPrepayment_AndOnePaidWithEInvoiceIsNotPrinted()
        {
            var order = NewOrder(20m);
            var prepaymentId = Guid.NewGuid();
            // The refund of this order refers to the stored prepayment: 10003 on the Closed date,
            // sent as N00010003 and D011226.
            storage.InsertOrUpdate(new Storage.PrepaymentEntity { PrepaymentId = prepaymentId, OrderId = order.Id, FiscalDocumentNumber = 10003, OperationDate = Closed });
            var task = Refund(order.Id);
            task.PrepaymentIds.Add(prepaymentId);

            Ecr.DoCheque(task, viewManager, null);
            Assert.Equal("NDCR,:Reso ordine n. 7,N00010003,D011226,>99MEX000001;", Device.Received.First());

            var guest = Guid.NewGuid();
            var eInvoiced = new PaymentItem { Type = PaymentType("Carta", "CARD"), Sum = 20, IsPrepay = true, GuestId = guest };
            var split = NewOrder(20m, eInvoiced);
            // Splitting by guest, with the paying guest marked for an e-invoice, leaves the
            // prepayment sale unprinted but stored with HasEInvoice.
            var state = TelsavelLottery.GetOrderLotteryState(split.Id);
            (state.PaymentSplitMode, state.SelectedGuestId, state.HasEInvoiceByGuest) = (PaymentSplitMode.ByUsers, guest, new Dictionary<Guid, bool> { [guest] = true });
            var sale = Sale(split, 20m, new ChequePayment { PaymentRegisterId = "CARD", Sum = 20 });
            sale.PrepaymentIds.Add(eInvoiced.Id);
            Assert.Null(Ecr.DoCheque(sale, viewManager, null).DocumentNumber);
            Assert.True(storage.TryGetPrepayment(eInvoiced.Id).HasEInvoice);

            var refund = Refund(split.Id);
            refund.PrepaymentIds.Add(eInvoiced.Id);
            refund.TextBeforeCheque = XElement.Parse("<doc><f0>Reso</f0></doc>");
            // Refunding that prepayment is not printed either, even with text before the receipt.
            Assert.Null(Ecr.DoCheque(refund, viewManager, null).DocumentNumber);

            // Counting the lines first isolates what OpenDrawer sends: one OPEN,N1 line.
            var sent = Device.Received.Count;
            Ecr.OpenDrawer(null, viewManager);
            Assert.Equal("OPEN,N1;", Device.Received.Skip(sent).Single());
        }

        [Fact]
        public void Refund_OfProducts_OrOfAnUnknownOrder_AsksTheNumbers_AndCancelStops()
        {
            // A product refund of a registered order with no fiscal numbers: the plug-in asks for
            // the date and then the number of the receipt to refund.
            var products = Refund(PaidOrder().Id);
            products.IsProductRefund = true;
            // The date is entered as a number, so 11226 has lost its leading zero. It comes back
            // as D011226, and 20045 as N00020045.
            viewManager.Answers.Enqueue(new NumberInputDialogResult(11226));
            viewManager.Answers.Enqueue(new NumberInputDialogResult(20045));
            Ecr.DoCheque(products, viewManager, null);
            Assert.Equal("NDCR,:Reso ordine n. 7,N00020045,D011226,>99MEX000001;", Device.Received.Last(line => line.StartsWith("NDCR")));

            viewManager.Answers.Enqueue(new NumberInputDialogResult(21126));
            viewManager.Answers.Enqueue(new NumberInputDialogResult(10077));
            // The same two questions come up for an order id the host does not know.
            Ecr.DoCheque(Refund(Guid.NewGuid()), viewManager, null);
            Assert.Equal("NDCR,:Reso ordine n. 7,N00010077,D021126,>99MEX000001;", Device.Received.Last(line => line.StartsWith("NDCR")));
            Assert.Equal(new[] { "Data dello scontrino da rendere (GGMMAA)", "Numero dello scontrino da rendere" }, viewManager.DialogTitles.Take(2));

            // Only the date answer is queued, and the expected Cancelled error shows the refund
            // stops at the number question.
            viewManager.Answers.Enqueue(new NumberInputDialogResult(21126));
            var e = Assert.Throws<DeviceException>(() => Ecr.DoCheque(Refund(Guid.NewGuid()), viewManager, null));
            Assert.Equal((DeviceError.Cancelled, "Operazione annullata"), (e.Error, e.Message));

            // The drawer still opens after the cancelled refund, with a single OPEN,N1 line.
            var sent = Device.Received.Count;
            Ecr.OpenDrawer(null, viewManager);
            Assert.Equal("OPEN,N1;", Device.Received.Skip(sent).Single());
        }

        [Fact]
        public void Refund_WithoutSerialNumber_IsRefused()
        {
            // Removing SR_STATUS.xml, where the device writes its serial number, makes the refund
            // fail before any line is sent.
            File.Delete(Path.Combine(DeviceFolder, "SR_STATUS.xml"));
            var e = Assert.Throws<DeviceException>(() => Ecr.DoCheque(Refund(Guid.NewGuid()), viewManager, null));
            Assert.Equal(DeviceError.WrongFiscalDocumentType, e.Error);
            Assert.Empty(Device.Received);
        }

        [Fact]
        public void DeviceErrorMidReceipt_ReachesHostAsDeviceException_AndReceiptIsCancelled()
        {
            var order = PaidOrder();
            var task = Sale(order, 20m);
            task.CashPayment = 21;
            // TaxId 0 becomes department N0, as TaxId 1 and 2 became N1 and N2. The device takes
            // departments 1 to 99 only, so this line fails with error 2 in the middle of the
            // receipt.
            task.Sales.Add(new ChequeSale { Code = "9", Name = "Caffe", Price = 1, Amount = 1, Sum = 1, TaxId = "0" });

            var e = Assert.Throws<DeviceException>(() => Ecr.DoCheque(task, viewManager, null));

            // The device's error code and message come through as InternalErrorCode and Message.
            Assert.Equal((2L, "PARAMETRO NON VALIDO PLUD"), (e.InternalErrorCode, e.Message));
            // The plug-in answers the failure with FUNC,N25. A receipt was open, so the device
            // prints DOCUMENTO ANNULLATO. A refused batch yields an error answer, not a printout,
            // so this cancellation is the only printout.
            Assert.Equal("FUNC,N25;", Device.Received.Last());
            Assert.Contains("DOCUMENTO ANNULLATO", Device.Printouts.Single());
            Assert.Null(storage.TryGetOrderState(order.Id));
        }

        private Order NewOrder(decimal sum, params PaymentItem[] payments)
        {
            // Registers the order with the host so the plug-in can find it by id. Number 7 appears
            // in refund headers as Reso ordine n. 7.
            var order = new Order { Number = 7, ResultSum = sum, Payments = payments };
            PluginContext.Operations.Orders.Add(order);
            return order;
        }

        /// <summary>
        /// Paid in full by a payment type with a name only and no register id.
        /// </summary>
        private Order PaidOrder() => NewOrder(20m, new PaymentItem { Type = new PaymentType { Name = "Contanti" }, Sum = 20 });

        /// <summary>Two pizzas and a beer with a discount and a surcharge on the beer and on the subtotal: 20.00.</summary>
        private static ChequeTask Sale(IOrder order, decimal sum, params ChequePayment[] payments)
        {
            // Payments are not derived from the order: callers pass ChequePayment entries that
            // match its PaymentItems, or none.
            return new ChequeTask
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                OperationTime = Closed,
                ResultSum = sum,
                DiscountSum = 0.5m,
                IncreaseSum = 0.5m,
                CardPayments = payments.ToList(),
                Sales =
                {
                    new ChequeSale { Code = "101", Name = "Pizza, margherita", Price = 8, Amount = 2, Sum = 16, TaxId = "1", Vat = 10, IsTaxable = true },
                    new ChequeSale { Code = "7", Name = "Birra", Price = 4.5m, Amount = 1, Sum = 4, DiscountSum = 1, IncreaseSum = 0.5m, TaxId = "2", Vat = 22, IsTaxable = true }
                }
            };
        }

        private static ChequeTask Refund(Guid orderId)
        {
            // This order object is never registered, so only its Id decides what the plug-in
            // finds.
            var task = Sale(new Order { Id = orderId, Number = 7 }, 20m);
            task.IsRefund = true;
            task.CashPayment = 20;
            return task;
        }
    }
}

/*
 * Calls the plug-in's private notification handlers directly by reflection, passing the argument
 * the host would send. It drives the lottery toggle button through the host's button callback,
 * with dialog answers queued in a ViewManager. Each test builds orders and payment types on the
 * fixture's host data. PaymentType maps each host type to an ECR register id such as CARD, CHEQUE,
 * CRED_T4 or CRED_T6, and the expected outcomes differ by that id. Results are read from
 * ViewManager.ErrorPopups and DialogTitles, the button's properties, and lottery state through
 * TelsavelLottery's static methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using Xunit;

namespace Brarovo.Front.Api.TelsaLin.Tests
{
    /// <summary>
    /// The plug-in's handlers, handed what the host would deliver (the licence check keeps them from being
    /// subscribed), and the lottery button as the plug-in adds it, pressed through the host's callback.
    /// </summary>
    public class HandlerTests : EcrFixture
    {
        private readonly TelsavelFiscalPlugin plugin;
        private readonly IDisposable lotteryButton;
        private readonly ViewManager viewManager = new ViewManager();
        private readonly PaymentType card;
        private readonly PaymentType cash;

        public HandlerTests()
        {
            Ecr.Start();
            plugin = new TelsavelFiscalPlugin();
            // Kept so the last test can dispose it and check that the button is gone.
            lotteryButton = TelsavelLottery.AddLotteryToggleButton();
            // Card payments allow the lottery in these tests; cash, mapped to CHEQUE, makes the
            // plug-in drop the code.
            card = PaymentType("Carta", "CARD");
            cash = PaymentType("Contanti", "CHEQUE");
        }

        /// <summary>
        /// The one payment-screen button the plug-in adds; Single throws if there is none or more
        /// than one.
        /// </summary>
        private PaymentScreenButton Button => PluginContext.Operations.PaymentScreenButtons.Values.Single();

        [Fact]
        public void BeforePaymentAdded_CreditPaymentOfCounteragentWithoutTaxId_IsCancelled_OthersPass()
        {
            var credit = PaymentType("Credito", "CRED_T4");
            var nobody = new User { Name = "Bianchi" };
            var company = new User { Name = "Rossi Srl", TaxpayerId = "IT01234567890" };
            PluginContext.Operations.Users.AddRange(new[] { nobody, company });
            // Builds a credit payment of 5 whose AdditionalData names the given user as
            // counteragent.
            PaymentItem CreditOf(Guid userId) => new PaymentItem { Type = credit, Sum = 5, AdditionalData = new CreditPaymentItemAdditionalData { CounteragentUserId = userId } };

            // A credit payment for a user without TaxpayerId is cancelled, and the same message is
            // shown as an error popup.
            var e = Assert.Throws<OperationCanceledException>(() => Handle("BeforePaymentAdded", ((IPaymentItem)CreditOf(nobody.Id), (IOrder)new Order(), (IViewManager)viewManager)));
            Assert.Equal("Il cliente \"Bianchi\" del pagamento \"Credito\" non ha codice fiscale ne partita IVA", e.Message);
            Assert.Equal(new[] { e.Message }, viewManager.ErrorPopups);

            var processed = CreditOf(nobody.Id);
            processed.Status = PaymentStatus.Processed;
            // These all pass: a counteragent with TaxpayerId, an id not among the host's users, a
            // card payment, and a credit payment already Processed.
            foreach (var payment in new[] { CreditOf(company.Id), CreditOf(Guid.NewGuid()), new PaymentItem { Type = card, Sum = 5 }, processed })
            {
                Handle("BeforePaymentAdded", ((IPaymentItem)payment, (IOrder)new Order(), (IViewManager)viewManager));
            }
            // Still only the one popup from the cancelled payment.
            Assert.Single(viewManager.ErrorPopups);
        }

        [Fact]
        public void BeforeOrganizationDetailsEdited_OrderWithMultiUseGiftCards_IsCancelled_OthersPass()
        {
            var gift = PaymentType("Gift", "CRED_T6");
            var one = new Order { Payments = new[] { new PaymentItem { Type = gift }, new PaymentItem { Type = card } } };
            var two = new Order { Payments = new[] { new PaymentItem { Type = gift }, new PaymentItem { Type = gift } } };

            // One gift payment beside a card payment gives the singular message; two give the
            // plural one, listing each name, duplicates included.
            var single = Assert.Throws<OperationCanceledException>(() => Handle("BeforeOrganizationDetailsEdited", ((IOrder)one, (IViewManager)viewManager)));
            var plural = Assert.Throws<OperationCanceledException>(() => Handle("BeforeOrganizationDetailsEdited", ((IOrder)two, (IViewManager)viewManager)));
            // An order with only a card payment passes without a popup.
            Handle("BeforeOrganizationDetailsEdited", ((IOrder)new Order { Payments = new[] { new PaymentItem { Type = card } } }, (IViewManager)viewManager));

            Assert.Equal("Il pagamento \"Gift\" non e compatibile con la fattura elettronica", single.Message);
            Assert.Equal("I pagamenti \"Gift\", \"Gift\" non sono compatibili con la fattura elettronica", plural.Message);
            Assert.Equal(new[] { single.Message, plural.Message }, viewManager.ErrorPopups);
        }

        [Fact]
        public void BeforeDoCheque_KeepsPrepaidVoucherAndCreditDataByGuest()
        {
            var guest = Guid.NewGuid();
            var order = new Order();
            var state = TelsavelLottery.GetOrderLotteryState(order.Id);
            state.SelectedGuestId = guest;
            // An entry saved earlier for the guest, which the handler replaces rather than
            // extends.
            state.CustomDataByGuest[guest] = new Dictionary<Guid, string> { [Guid.NewGuid()] = "old" };
            var voucher = new PaymentItem { Type = PaymentType("Ticket", "TICK_T1"), IsPrepay = true, GuestId = guest, AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = "[]" } };
            var creditData = new CreditPaymentItemAdditionalData { CounteragentUserId = Guid.NewGuid() };
            var credit = new PaymentItem { Type = PaymentType("Credito", "CRED_T4"), IsPrepay = true, GuestId = guest, AdditionalData = creditData };
            // Same voucher type but not a prepayment, so the handler leaves it out.
            var notPrepaid = new PaymentItem { Type = voucher.Type, GuestId = guest, AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = "[]" } };

            Handle("BeforeDoCheque", ((IOrder)order, (IReadOnlyCollection<IPaymentItem>)new[] { voucher, credit, notPrepaid }, (IOperationService)PluginContext.Operations, (IViewManager)viewManager));

            // The guest's custom data now holds only the prepaid voucher's CustomData keyed by its
            // payment id; the old entry and the non-prepaid payment are gone.
            Assert.Equal(new Dictionary<Guid, string> { [voucher.Id] = "[]" }, state.CustomDataByGuest[guest]);
            // Credit data is stored by reference, keyed by guest and then by payment id.
            Assert.Same(creditData, state.CreditPaymentDataByGuest[guest][credit.Id]);
        }

        [Fact]
        public void LotteryButton_ShownOnPaymentScreenOfLotteryPayment_SetsChangesAndRemovesCode()
        {
            var order = NewOrder(new PaymentItem { Type = card, Sum = 20 });
            // Entering the payment screen alone does not show the button; it waits for a
            // PaymentScreenUpdated.
            Handle("ScreenChange", new OrderPayScreen { Order = order });
            Assert.False(Button.IsVisible);
            Update(order);
            Assert.Equal(("Lotteria", true, false), (Button.Caption, Button.IsVisible, Button.IsChecked));

            // With no code yet, a press opens one input dialog, and the string answer becomes the
            // code shown in the caption and as the checked state.
            Press(order, new StringInputDialogResult("AB12CD34"));
            Assert.Equal(("Lotteria: AB12CD34", true), (Button.Caption, Button.IsChecked));
            Assert.Equal("Inserire il codice lotteria o strisciare la carta", viewManager.DialogTitles.Single());

            // Once a code exists, a press first asks for a choice; answer 0 then opens the input
            // dialog, which also accepts card and barcode results.
            Press(order, 0, new CardInputDialogResult("CARD1234"));
            Assert.Equal("Lotteria: CARD1234", Button.Caption);
            Press(order, 0, new BarcodeInputDialogResult("BAR98765"));
            Assert.Equal("Lotteria: BAR98765", Button.Caption);
            // The dialogs so far were input, choice, input, choice, input, so index 3 is the third
            // press's choice dialog, whose title shows the code current at that time.
            Assert.Equal("Codice lotteria: CARD1234", viewManager.DialogTitles[3]);
            // Choice 0 with no further answer queued leaves the code unchanged.
            Press(order, 0);
            Assert.Equal("Lotteria: BAR98765", Button.Caption);

            // Choice 1 removes the code and unchecks the button.
            Press(order, 1);
            Assert.Equal(("Lotteria", false), (Button.Caption, Button.IsChecked));
            Assert.False(TelsavelLottery.GetLotteryCodeForOrder(order.Id, false, out _));
        }

        [Fact]
        public void LotteryButton_SplitByGuests_KeepsACodePerSelectedGuest()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid(), prepaid = Guid.NewGuid();
            var order = NewOrder(new PaymentItem { Type = card, Sum = 20, GuestId = first }, new PaymentItem { Type = card, Sum = 10, GuestId = second },
                new PaymentItem { Type = card, Sum = 10, GuestId = prepaid, IsPrepay = true });
            // In BySeats mode the button keeps one code per selected guest.
            Handle("ScreenChange", new OrderPayScreen { Order = order, PaymentSplitMode = PaymentSplitMode.BySeats });

            Update(order, PaymentSplitMode.BySeats, first);
            Press(order, new StringInputDialogResult("FIRST111"));
            // Selecting the second guest shows a fresh button, although the first guest has a
            // code.
            Update(order, PaymentSplitMode.BySeats, second);
            Assert.Equal(("Lotteria", true), (Button.Caption, Button.IsVisible));
            Press(order, new StringInputDialogResult("SECOND22"));
            Update(order, PaymentSplitMode.BySeats, first);
            Assert.Equal("Lotteria: FIRST111", Button.Caption);
            // With the flag true, the lookup returns FIRST111, the code of the guest selected
            // last.
            Assert.True(TelsavelLottery.GetLotteryCodeForOrder(order.Id, true, out var code));
            Assert.Equal("FIRST111", code);

            Update(order, PaymentSplitMode.BySeats, prepaid);
            // For the guest whose payment is a prepayment the press opens no dialog. The count
            // stays at the two input dialogs from the earlier presses, and the queued answer is
            // never read.
            Press(order, new StringInputDialogResult("IGNORED1"));
            Assert.Equal(2, viewManager.DialogTitles.Count);
        }

        [Fact]
        public void LotteryCode_IsDropped_WhenLotteryPaymentGoesOrEInvoiceComes_AndGiftCardOnEInvoiceOrderWarns()
        {
            var order = NewOrder(new PaymentItem { Type = card, Sum = 20 });
            Handle("ScreenChange", new OrderPayScreen { Order = order });
            Update(order);
            Press(order, new StringInputDialogResult("AB12CD34"));

            // Replacing the card payment with cash drops the code, hides the button and shows the
            // first popup.
            order.Payments = new[] { new PaymentItem { Type = cash, Sum = 20 } };
            Update(order);
            Assert.Equal(("Lotteria", false), (Button.Caption, Button.IsVisible));

            order.Payments = new[] { new PaymentItem { Type = card, Sum = 20 } };
            Update(order);
            Press(order, new StringInputDialogResult("AB12CD34"));
            var eInvoiceGuest = Guid.NewGuid();
            // An e-invoice guest on the order also drops the code, with the second popup.
            Update(order, eInvoiceGuest: eInvoiceGuest);
            Assert.Equal(("Lotteria", false), (Button.Caption, Button.IsVisible));

            // Adding a CRED_T6 payment to an order with an e-invoice gives the third popup, and
            // Update does not throw.
            order.Payments = new[] { order.Payments[0], new PaymentItem { Type = PaymentType("Gift", "CRED_T6"), Sum = 5 } };
            Update(order, eInvoiceGuest: eInvoiceGuest);
            Assert.Equal(new[]
            {
                "Il codice lotteria e stato rimosso: i pagamenti non permettono la lotteria",
                "Il codice lotteria e stato rimosso: l'ordine ha una fattura elettronica",
                "Il pagamento \"Gift\" non puo essere aggiunto a un ordine con fattura elettronica."
            }, viewManager.ErrorPopups);
        }

        [Fact]
        public void SwitchingSplitMode_TakesEInvoiceByTheNewMode()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            var order = NewOrder(new PaymentItem { Type = card, Sum = 20, GuestId = first }, new PaymentItem { Type = card, Sum = 10, GuestId = second });
            Handle("ScreenChange", new OrderPayScreen { Order = order });
            Update(order);
            Press(order, new StringInputDialogResult("AB12CD34"));

            // In BySeats mode an e-invoice for the second guest does not hide the button, whether
            // no guest or the first guest is selected.
            Update(order, PaymentSplitMode.BySeats, eInvoiceGuest: second);
            Assert.Equal(("Lotteria", true), (Button.Caption, Button.IsVisible));
            Update(order, PaymentSplitMode.BySeats, first, second);
            Assert.True(Button.IsVisible);
            // Back in mode None, the same e-invoice guest applies to the whole order and hides the
            // button.
            Update(order, PaymentSplitMode.None, eInvoiceGuest: second);
            Assert.False(Button.IsVisible);
        }

        [Fact]
        public void LeavingScreen_StopsUpdatingButton_AndClosingOrDeletingOrder_ClearsItsState()
        {
            var order = NewOrder(new PaymentItem { Type = card, Sum = 20 });
            Handle("ScreenChange", new OrderPayScreen { Order = order });
            // After a switch to another screen, updates no longer touch the button.
            Handle("ScreenChange", new OtherScreen());
            Update(order);
            Assert.False(Button.IsVisible);

            // An update of an open order and a Created event, even one with status Closed, keep
            // the lottery state.
            Handle("OrderChanged", new EntityChangedEventArgs<IOrder>(EntityEventType.Updated, order));
            Handle("OrderChanged", new EntityChangedEventArgs<IOrder>(EntityEventType.Created, new Order { Id = order.Id, Status = OrderStatus.Closed }));
            Assert.NotNull(TelsavelLottery.GetOrderLotteryState(order.Id, false));
            foreach (var status in new[] { OrderStatus.Closed, OrderStatus.Deleted })
            {
                // Called without false, this creates the state again, so each status is tested
                // against a state that exists.
                TelsavelLottery.GetOrderLotteryState(order.Id);
                // An Updated event with status Closed or Deleted removes the order's state.
                Handle("OrderChanged", new EntityChangedEventArgs<IOrder>(EntityEventType.Updated, new Order { Id = order.Id, Status = status }));
                Assert.Null(TelsavelLottery.GetOrderLotteryState(order.Id, false));
            }

            // Disposing the handle from AddLotteryToggleButton removes the button from the host.
            lotteryButton.Dispose();
            Assert.Empty(PluginContext.Operations.PaymentScreenButtons);
        }

        private Order NewOrder(params PaymentItem[] payments)
        {
            var order = new Order { Payments = payments };
            PluginContext.Operations.Orders.Add(order);
            return order;
        }

        private void Update(IOrder order, PaymentSplitMode splitMode = PaymentSplitMode.None, Guid? selectedGuest = null, Guid? eInvoiceGuest = null)
        {
            var context = new PaymentScreenUpdatedContext { OrderId = order.Id, Payments = order.Payments, PaymentSplitMode = splitMode, PaymentSplitSelectedGuestId = selectedGuest };
            // An e-invoice guest is passed as a single guest info marked IsEInvoice.
            if (eInvoiceGuest != null) context.PaymentSplitGuestInfos = new[] { new PaymentSplitGuestInfo { GuestId = eInvoiceGuest, IsEInvoice = true } };
            Handle("PaymentScreenUpdated", ((IPaymentScreenUpdatedContext)context, (IViewManager)viewManager));
        }

        private void Press(IOrder order, params object[] answers)
        {
            // Answers are queued before the press, and each dialog the button opens takes the next
            // one.
            foreach (var answer in answers) viewManager.Answers.Enqueue(answer);
            Button.Press(order, viewManager);
        }

        private void Handle(string handler, object argument)
        {
            try
            {
                // Looks up the handler by name among non-public instance and static methods and
                // passes exactly one argument, so handlers that need several values receive them
                // here as one tuple.
                typeof(TelsavelFiscalPlugin).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(plugin, new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the handler's own exception so Assert.Throws matches its type rather
                // than the reflection wrapper.
                throw e.InnerException;
            }
        }

        public override void Dispose()
        {
            // The plug-in is disposed before base.Dispose stops the register and deletes the
            // folders.
            plugin.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Any screen other than OrderPayScreen, used to leave the payment screen.
        /// </summary>
        private sealed class OtherScreen : IScreen
        {
        }
    }
}

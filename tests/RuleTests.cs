/*
 * Exercises TalsaVanPlugin through the shared PluginFixture. Each test builds orders in the
 * in-memory front and drives the plugin by printing bills, opening the QR link or stornoing. It
 * then polls the front's messages, the order's stored external data and the services' invoices,
 * refunds and close commands. Settings.Default and the plugin's static sets are process-wide, so
 * any test that changes them restores them in a finally block. The two tests that need
 * removePrepays off run in a separate AppDomain, passing the services URL in and the result out
 * through domain data.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Plugin.TalsaVan;
using Resto.Front.Plugin.TalsaVan.Models;
using Resto.Front.Plugin.TalsaVan.Models.TalsaVan;
using Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs;
using Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs;
using TalsaVan.Services;
using Xunit;
using Settings = Resto.Front.Plugin.TalsaVan.Properties.Settings;

namespace TalsaVan.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    [Collection("Plugin")]
    public class RuleTests
    {
        /// <summary>
        /// The one fixture shared by the whole collection; its front and services keep state from
        /// earlier tests, so tests compare against message marks and order numbers rather than
        /// totals.
        /// </summary>
        private readonly PluginFixture _f;

        public RuleTests(PluginFixture fixture)
        {
            _f = fixture;
        }

        #region Start

        /// <summary>
        /// Builds a second plugin with TalsaVan deactivated and the forced ids set to one unknown
        /// id. It expects an error naming that id, an error about the external payment type, a
        /// shutdown request, and the unknown id left out of ForcedPaymentTypesIds.
        /// </summary>
        [Fact]
        public void Start_without_active_TalsaVan_type_shuts_down_and_reports_unknown_forced_type()
        {
            var forced = Settings.Default.forcedPaymentsTypesIds;
            var unknownId = Guid.NewGuid().ToString();
            Settings.Default.forcedPaymentsTypesIds = new StringCollection { unknownId };
            _f.TalsaVanType.IsActive = false;
            // Messages recorded from here on belong to this test; MessagesSince skips the earlier
            // ones.
            var mark = _f.Front.Messages.Count;
            TalsaVanPlugin plugin = null;
            try
            {
                plugin = new TalsaVanPlugin();

                var errors = _f.MessagesSince(mark).Where(m => m.Kind == "Error").Select(m => m.Text).ToList();
                Assert.Contains(errors, m => m.Contains(unknownId));
                Assert.Contains(errors, m => m.StartsWith("Необходимо настроить внешний тип оплаты"));
                Assert.Contains("Plugin is not configured.", _f.Front.ShutdownRequests);
                Assert.DoesNotContain(Guid.Parse(unknownId), TalsaVanPlugin.ForcedPaymentTypesIds);
            }
            finally
            {
                // The restore steps matter for later tests: TalsaVanPaymentType is static and
                // shared with the fixture's plugin, so it is set back to the fixture's active type
                // along with the forced ids.
                plugin?.Dispose();
                _f.TalsaVanType.IsActive = true;
                TalsaVanPlugin.TalsaVanPaymentType = _f.TalsaVanType;
                Settings.Default.forcedPaymentsTypesIds = forced;
            }
        }

        #endregion

        #region Bill printing

        /// <summary>
        /// Six orders that should each get no QR: stornoed with and without a payment, one with a
        /// processed payment, one with a prepay, one without a type, and one of the hall type.
        /// </summary>
        [Fact]
        public void Bill_printing_gives_warnings_instead_of_QR()
        {
            var mark = _f.Front.Messages.Count;
            var storned = _f.NewOrder();
            _f.Front.AddPaymentItem(10, null, _f.Cash, storned, _f.Credentials);
            // StornedOrders is static, so these ids are removed in finally to keep later bills
            // unaffected.
            TalsaVanPlugin.StornedOrders.Add(storned.Id);
            var stornedWithoutPayments = _f.NewOrder();
            TalsaVanPlugin.StornedOrders.Add(stornedWithoutPayments.Id);
            var processed = _f.NewOrder();
            ((PaymentItem)_f.Front.AddPaymentItem(10, null, _f.Cash, processed, _f.Credentials)).Status = PaymentStatus.Processed;
            var prepay = _f.NewOrder();
            ((PaymentItem)_f.Front.AddPaymentItem(10, null, _f.Cash, prepay, _f.Credentials)).IsPrepay = true;
            // CreateOrder(null) gives an order without a type, which is expected to produce the
            // request to set one.
            var untyped = _f.Front.CreateOrder(null);
            untyped.AddProduct("Tea", 50);
            var hall = _f.NewOrder(_f.Hall);
            try
            {
                // Assert.All prints the bills in array order, which is the order the warnings
                // below are expected in.
                Assert.All(new[] { storned, stornedWithoutPayments, processed, prepay, untyped, hall }, order => Assert.Null(_f.PrintQr(order)));

                // Both stornoed orders give the same warning; the hall order gives no warning and
                // is only logged.
                Assert.Equal(new[]
                {
                    "Невозможно сгенерировать QR для сторнированного заказа",
                    "Невозможно сгенерировать QR для сторнированного заказа",
                    $"В заказе #{processed.Number} присутсвуют проведенные платежи\nQR-код на оплату не будет сгенерирован",
                    $"В заказе #{prepay.Number} присутсвуют проведенные платежи\nQR-код на оплату не будет сгенерирован",
                    $"Укажите тип для заказа {untyped.Number}"
                }, _f.MessagesSince(mark).Where(m => m.Kind == "Warning").Select(m => m.Text));
                Assert.Contains(_f.Front.LogLines, l => l.Text.StartsWith($"Order #{hall.Number} ({hall.Id}) not cheked. Status"));
                // The range check relies on order numbers growing in creation order, so it covers
                // exactly these six orders.
                lock (_f.Services.SyncRoot)
                    Assert.DoesNotContain(_f.Services.Invoices, i => i.OrderId >= storned.Number && i.OrderId <= hall.Number);
            }
            finally
            {
                TalsaVanPlugin.StornedOrders.Remove(storned.Id);
                TalsaVanPlugin.StornedOrders.Remove(stornedWithoutPayments.Id);
            }
        }

        [Fact]
        public void Non_main_terminal_without_removePrepays_prints_QR_only_for_order_without_payments()
        {
            // RemovePrepays is read once per process, so this runs in a domain of its own.
            var domain = AppDomain.CreateDomain("removePrepays off", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // A new domain has its own Settings.Default and plugin statics, so the services
                // URL goes in as domain data and the result comes back the same way.
                domain.SetData("url", _f.Services.BaseUrl);
                domain.DoCallBack(PrintBillsWithoutRemovePrepays);

                // Expected: no payment system registered on this non-main terminal, no cheque for
                // the order with a payment, one cheque for the order without payments, and one
                // warning naming order #1, the first order the fresh front numbered.
                Assert.Equal(new[] { "systems 0", "with payment 0", "without payments 1",
                    "Warning: В заказе #1 присутсвуют платежи\nQR-код на оплату не будет сгенерирован" }, (string[])domain.GetData("result"));
            }
            finally
            {
                // Unloading drops the domain's settings and statics, including removePrepays set
                // to false.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs inside the other domain, so it cannot use the fixture and builds its own front,
        /// cashier and Cash type; only the services URL and the login come from outside.
        /// </summary>
        private static void PrintBillsWithoutRemovePrepays()
        {
            Settings.Default.removePrepays = false;
            Settings.Default.TALSAVAN_LK_URL = (string)AppDomain.CurrentDomain.GetData("url");
            Settings.Default.TALSAVAN_LK_USER = "admin";
            Settings.Default.TALSAVAN_LK_PASS = "secret";
            var front = new InMemoryFront { IsMainTerminal = false };
            front.AddUser("Cashier", Settings.Default.iikoUserPin, true);
            var cash = front.AddPaymentType("Cash");
            var takeOut = new OrderType("Take-out", Resto.Front.Api.Data.Organization.OrderServiceTypes.TakeOut);
            var withPayment = front.CreateOrder(takeOut);
            withPayment.AddProduct("Tea", 50);
            front.AddPaymentItem(10, null, cash, withPayment, front.AuthenticateByPin(Settings.Default.iikoUserPin));
            var withoutPayments = front.CreateOrder(takeOut);
            withoutPayments.AddProduct("Tea", 50);
            // The bills are printed while the plugin exists, and the plugin is disposed when the
            // using block ends, after the result is stored.
            using (new TalsaVanPlugin())
            {
                AppDomain.CurrentDomain.SetData("result", new[]
                {
                    $"systems {front.PaymentSystems.Count}",
                    $"with payment {front.PrintBill(withPayment.Id).Count}",
                    $"without payments {front.PrintBill(withoutPayments.Id).Count}"
                }.Concat(front.Messages.Where(m => m.Kind != "Notification").Select(m => $"{m.Kind}: {m.Text}")).ToArray());
            }
        }

        /// <summary>
        /// withBonus carries a forced Bonus payment of 100, so its invoice is expected for
        /// ResultSum less 100 and with no cart. withService has nothing forced, so its cart is
        /// expected with all three lines.
        /// </summary>
        [Fact]
        public void Invoice_is_for_the_sum_less_forced_payments_with_cart_only_when_it_matches()
        {
            var withBonus = _f.NewOrder();
            _f.Front.AddPaymentItem(100, null, _f.Bonus, withBonus, _f.Credentials);
            var withService = _f.NewOrder();
            // A service line, expected in the cart as item_type service with tax none, while
            // Coffee's 20 gives vat20.
            withService.AddProduct("Delivery", 99.5m, 1, null, null, ProductType.Service);

            // The printed QR is not needed here; printing is what makes the plugin create the
            // invoices.
            _f.PrintQr(withBonus);
            _f.PrintQr(withService);

            var bonusInvoice = _f.LastInvoice(withBonus);
            Assert.Equal(withBonus.ResultSum - 100, bonusInvoice.Amount);
            Assert.Null(bonusInvoice.Cart);
            var cart = _f.LastInvoice(withService).Cart;
            Assert.Equal(new[] { ("Coffee", "goods", 150m, 2m), ("Syrup", "goods", 30m, 1m), ("Delivery", "service", 99.5m, 1m) },
                cart.Select(line => ((string)line["name"], (string)line["item_type"], (decimal)line["price"], (decimal)line["quantity"])));
            Assert.Equal("vat20", (string)cart[0]["tax"]);
            Assert.Equal("none", (string)cart[2]["tax"]);
        }

        /// <summary>
        /// The order's sum changes twice after the first print. Each reprint waits until the stored
        /// OrderResultSum matches, so the next change is only made after the previous invoice is
        /// stored.
        /// </summary>
        [Fact]
        public void Reprint_after_sum_change_bumps_invoice_number_prefix()
        {
            var order = _f.NewOrder();
            _f.PrintQr(order);
            PluginFixture.WaitUntil(() => _f.StoredData(order) != null, "the invoice is stored");
            var first = _f.StoredData(order);

            order.AddProduct("Cake", 200);
            _f.PrintQr(order);
            PluginFixture.WaitUntil(() => _f.StoredData(order).OrderResultSum == order.ResultSum, "the new sum is stored");
            order.AddProduct("Water", 40);
            _f.PrintQr(order);
            PluginFixture.WaitUntil(() => _f.StoredData(order).OrderResultSum == order.ResultSum, "the newer sum is stored");

            var stored = _f.StoredData(order);
            // The test expects the stored number to be the digits 5501 followed by the first
            // invoice's number, and PkInvoiceId to point at the services' newest invoice for the
            // order.
            Assert.Equal(long.Parse("5501" + first.InvoiceNumber), stored.InvoiceNumber);
            Assert.Equal(_f.LastInvoice(order).Id, stored.PkInvoiceId);
        }

        /// <summary>
        /// With psType card, the QR is expected to hold the invoice URL and the invoice to have no
        /// PaymentId. Size and correction come from the fixture's huge and padded Ultra settings
        /// and are expected as small and ultra.
        /// </summary>
        [Fact]
        public void Non_sbp_psType_puts_invoice_URL_in_QR_with_configured_size_and_correction()
        {
            Settings.Default.psType = "card";
            try
            {
                var order = _f.NewOrder();
                var qrcode = _f.PrintQr(order).Descendants("qrcode").Single();

                var invoice = _f.LastInvoice(order);
                Assert.Equal(invoice.Url, qrcode.Value);
                Assert.Null(invoice.PaymentId);
                Assert.Equal("small", qrcode.Attribute("size").Value);
                Assert.Equal("ultra", qrcode.Attribute("correction").Value);
            }
            finally
            {
                // sbp_default is set back as the type the other tests run with.
                Settings.Default.psType = "sbp_default";
            }
        }

        #endregion

        #region Status check

        /// <summary>
        /// One invoice is expired by moving its Expiry into the past, and the other is given the
        /// status refunding. Both are expected to be reported with their stored data dropped and no
        /// payment added.
        /// </summary>
        [Fact]
        public void Expired_or_unknown_invoice_status_is_reported_and_its_data_dropped()
        {
            var expired = _f.NewOrder();
            var unknown = _f.NewOrder();
            _f.PrintQr(expired);
            _f.PrintQr(unknown);
            PluginFixture.WaitUntil(() => _f.StoredData(expired) != null && _f.StoredData(unknown) != null, "the invoices are stored");
            var mark = _f.Front.Messages.Count;

            // SyncRoot is held while the invoices are changed, as the services also read them
            // while answering requests.
            lock (_f.Services.SyncRoot)
            {
                _f.LastInvoice(expired).Expiry = DateTime.Now.AddMinutes(-1);
                _f.LastInvoice(unknown).Status = "refunding";
            }

            PluginFixture.WaitUntil(() => _f.StoredData(expired) == null && _f.StoredData(unknown) == null, "the data is dropped");
            Assert.Contains(("Error", $"Счет на оплату заказа {expired.Number} был отменен в TalsaVan. Отмените оплату и сформируйте QR-код заново."),
                _f.MessagesSince(mark));
            Assert.Contains(("Error", $"Счет на оплату заказа {unknown.Number} не найден в TalsaVan. Отмените оплату и сформируйте QR-код заново."),
                _f.MessagesSince(mark));
            Assert.Empty(expired.Payments);
            Assert.Empty(unknown.Payments);
        }

        /// <summary>
        /// Cash 50 and Bonus 100 are added before the bill. After payment the test expects Bonus
        /// kept, Cash removed and a TalsaVan payment for the rest, that is ResultSum minus 100.
        /// </summary>
        [Fact]
        public void Pending_invoice_waits_then_non_forced_payments_are_replaced_by_TalsaVan_payment()
        {
            var order = _f.NewOrder();
            var cash = _f.Front.AddPaymentItem(50, null, _f.Cash, order, _f.Credentials);
            var bonus = _f.Front.AddPaymentItem(100, null, _f.Bonus, order, _f.Credentials);
            var qr = _f.PrintQr(order);
            PluginFixture.WaitUntil(() => _f.StoredData(order) != null, "the invoice is stored");

            // Several one-second ticks pass while the invoice is still unpaid, and the order must
            // stay at Bill with its data kept.
            Thread.Sleep(2500);
            Assert.Equal(OrderStatus.Bill, order.Status);
            Assert.NotNull(_f.StoredData(order));

            _f.GuestOpens(qr);
            PluginFixture.WaitUntil(() => order.Status == OrderStatus.Closed, "the order is closed");
            Assert.Equal(new[] { ("Bonus", bonus.Sum), ("TalsaVan", order.ResultSum - bonus.Sum) },
                order.Payments.Select(p => (p.Type.Name, p.Sum)));
            Assert.DoesNotContain(order.Payments, p => p.Id == cash.Id);
        }

        /// <summary>
        /// With the cashier's personal shift closed, the paid order is expected to stay open and an
        /// error naming the PIN to appear. Opening the shift lets a later tick close the order.
        /// </summary>
        [Fact]
        public void Closed_personal_shift_is_reported_and_order_paid_once_it_opens()
        {
            _f.Cashier.PersonalShiftOpen = false;
            var mark = _f.Front.Messages.Count;
            try
            {
                var order = _f.NewOrder();
                _f.GuestOpens(_f.PrintQr(order));

                PluginFixture.WaitUntil(() => _f.MessagesSince(mark).Contains(("Error",
                    "Необходимо открыть личную смену у пользователя с пинкодом " + Settings.Default.iikoUserPin)), "the shift message");
                Assert.NotEqual(OrderStatus.Closed, order.Status);

                _f.Cashier.PersonalShiftOpen = true;
                PluginFixture.WaitUntil(() => order.Status == OrderStatus.Closed, "the order is closed");
            }
            finally
            {
                // The shift is reopened in finally so a failed assertion does not leave later
                // tests without one.
                _f.Cashier.PersonalShiftOpen = true;
            }
        }

        [Fact]
        public void Order_open_on_cashier_screen_is_retried_until_released()
        {
            var order = _f.NewOrder();
            var qr = _f.PrintQr(order);
            PluginFixture.WaitUntil(() => _f.StoredData(order) != null, "the invoice is stored");
            var mark = _f.Front.Messages.Count;
            // OrderOnScreen makes the front treat the order as open at the cashier. The test
            // expects one in-use error and no payment until the flag is cleared.
            _f.Front.OrderOnScreen = order.Id;
            var inUse = ("Error", $"Не могу добавить внешний платеж TalsaVan, необходимо выйти из-за заказа {order.Number}");
            try
            {
                _f.GuestOpens(qr);
                PluginFixture.WaitUntil(() => _f.MessagesSince(mark).Contains(inUse), "the in-use message");
                // Ticks come a second apart; none starts while this one waits 3 s to retry.
                Thread.Sleep(2000);
                // A single message within two seconds shows that the retry waits rather than
                // reporting on every tick.
                Assert.Single(_f.MessagesSince(mark), m => m == inUse);
                Assert.Empty(order.Payments);
            }
            finally
            {
                _f.Front.OrderOnScreen = null;
            }
            // Once the order is released, the retry is expected to close it with TalsaVan payments
            // adding up to ResultSum.
            PluginFixture.WaitUntil(() => order.Status == OrderStatus.Closed, "the order is closed");
            Assert.Equal(order.ResultSum, order.Payments.Where(p => p.Type.Id == _f.TalsaVanType.Id).Sum(p => p.Sum));
        }

        /// <summary>
        /// One order is held on another terminal and its invoice is expired; the other sits on the
        /// screen with an invoice still pending. The cancel message is expected at once, but the
        /// held order's data must be kept until it is released.
        /// </summary>
        [Fact]
        public void Dropped_data_of_order_open_on_another_terminal_waits_for_it_and_spares_order_on_screen()
        {
            var elsewhere = _f.NewOrder();
            var onScreen = _f.NewOrder();
            _f.PrintQr(elsewhere);
            _f.PrintQr(onScreen);
            PluginFixture.WaitUntil(() => _f.StoredData(elsewhere) != null && _f.StoredData(onScreen) != null, "the invoices are stored");
            var mark = _f.Front.Messages.Count;
            _f.Front.OrderOpenElsewhere = elsewhere.Id;
            _f.Front.OrderOnScreen = onScreen.Id;
            try
            {
                lock (_f.Services.SyncRoot) _f.LastInvoice(elsewhere).Expiry = DateTime.Now.AddMinutes(-1);
                PluginFixture.WaitUntil(() => _f.MessagesSince(mark).Any(m => m.Text.StartsWith($"Счет на оплату заказа {elsewhere.Number} был отменен")),
                    "the cancelled message");
                // A second of further ticks, during which neither order's data may be dropped.
                Thread.Sleep(1000);
                Assert.NotNull(_f.StoredData(elsewhere));
                Assert.NotNull(_f.StoredData(onScreen));
            }
            finally
            {
                _f.Front.OrderOpenElsewhere = null;
                _f.Front.OrderOnScreen = null;
            }
            PluginFixture.WaitUntil(() => _f.StoredData(elsewhere) == null, "the data is dropped once the order is free");
            // The on-screen order's invoice never expired, so its data is still expected after
            // release.
            Assert.NotNull(_f.StoredData(onScreen));
        }

        [Fact]
        public void Courier_delivery_not_on_its_way_is_warned_and_kept_for_next_tick()
        {
            // handleAllOrdersTypes is turned on for this courier delivery. While its status is
            // Waiting, the paid order is expected to be warned about on each tick, keep its data
            // and send no close command.
            Settings.Default.handleAllOrdersTypes = true;
            var order = _f.NewDelivery(DeliveryStatus.Waiting);
            var mark = _f.Front.Messages.Count;
            try
            {
                _f.GuestOpens(_f.PrintQr(order));

                var warning = ("Warning", $"Не могу перевести заказ №{order.Number} в статус \"Доставлен\"\nПереведите заказ в статус \"Отправлен\"");
                // Two warnings show that the order was left for the next tick rather than dropped
                // after the first one.
                PluginFixture.WaitUntil(() => _f.MessagesSince(mark).Count(m => m == warning) >= 2, "the warning on two ticks");
                Assert.NotNull(_f.StoredData(order));
                Assert.DoesNotContain(_f.Services.CloseCommands, c => c.DeliveryId == order.DeliveryId);

                // OnWay is the status the warning asks for; the plugin is then expected to set
                // Delivered.
                order.DeliveryStatus = DeliveryStatus.OnWay;
                PluginFixture.WaitUntil(() => order.DeliveryStatus == DeliveryStatus.Delivered, "the delivery is delivered");
            }
            finally
            {
                // The finally block resets the setting and waits for the close command and the
                // single payment. It then pays the order, so the delivery does not stay open for
                // later tests.
                Settings.Default.handleAllOrdersTypes = false;
                PluginFixture.WaitUntil(() => _f.Services.CloseCommands.Any(c => c.DeliveryId == order.DeliveryId), "the close command");
                PluginFixture.WaitUntil(() => order.Payments.Count == 1, "the payment is in place");
                _f.Front.PayOrder(_f.Credentials, order);
            }
        }

        [Fact]
        public void Without_removePrepays_paid_delivery_kept_for_next_tick_is_recorded_once()
        {
            // RemovePrepays is read once per process, so this runs in a domain of its own.
            var domain = AppDomain.CreateDomain("removePrepays off, main", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("url", _f.Services.BaseUrl);
                domain.DoCallBack(PayDeliveryChangedAfterBillWithoutRemovePrepays);

                // billed is the sum printed on the bill and recorded is the total of the TalsaVan
                // payments on the order; the two must be equal.
                var (billed, recorded) = ((decimal, decimal))domain.GetData("result");
                Assert.Equal(billed, recorded);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs in its own domain with removePrepays off and the transport settings pointing at the
        /// same services as the fixture.
        /// </summary>
        private static void PayDeliveryChangedAfterBillWithoutRemovePrepays()
        {
            var url = (string)AppDomain.CurrentDomain.GetData("url");
            var settings = Settings.Default;
            settings.removePrepays = false;
            settings.TALSAVAN_LK_URL = url;
            settings.TALSAVAN_LK_USER = "admin";
            settings.TALSAVAN_LK_PASS = "secret";
            settings.transportApiUrl = url;
            settings.transportApiKey = PluginFixture.TransportKey;
            settings.closeDeliveryOrder = true;
            settings.handleAllOrdersTypes = true;
            settings.requestsTimeOut = 1;
            var front = new InMemoryFront();
            front.AddUser("Cashier", settings.iikoUserPin, true);
            var talsaVan = front.AddPaymentType("TalsaVan", true, "TalsaVan");
            var order = front.CreateDeliveryOrder(new OrderType("Courier", Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByCourier),
                "guest@example.org", "+70000000000", new Client { Name = "Ivan" }, DeliveryStatus.Waiting);
            order.AddProduct("Pizza", 500);
            using (new TalsaVanPlugin())
            {
                var qr = front.PrintBill(order.Id).Single().BeforeHeader;
                // billed is read before Juice 100 is added, so the guest pays the old sum of an
                // order whose sum has since grown.
                var billed = order.ResultSum;
                order.AddProduct("Juice", 100);
                using (var guest = new System.Net.WebClient())
                    guest.DownloadString(qr.Descendants("qrcode").Single().Value);
                // Three warnings mean the delivery, still Waiting, was kept and revisited on at
                // least two later ticks. The TalsaVan total must still equal billed, not a
                // multiple of it.
                PluginFixture.WaitUntil(() => front.Messages.Count(m => m.Text.StartsWith($"Не могу перевести заказ №{order.Number}")) >= 3,
                    "the warning on three ticks");
                AppDomain.CurrentDomain.SetData("result", (billed, order.Payments.Where(p => p.Type.Id == talsaVan.Id).Sum(p => p.Sum)));
            }
        }

        #endregion

        #region Refund

        [Fact]
        public void Refund_failure_answered_No_refunds_only_in_front_and_Cancel_aborts_storno()
        {
            // Setting Refunded to the full Amount makes both refunds fail. Queued answers are
            // taken one per popup: No lets the storno go on in the front only, with a
            // manual-refund popup. Cancel makes Storno return false and leaves the order closed
            // and out of StornedOrders.
            var refusedNo = _f.PaidOrder();
            var refusedCancel = _f.PaidOrder();
            lock (_f.Services.SyncRoot)
            {
                foreach (var invoice in new[] { _f.LastInvoice(refusedNo), _f.LastInvoice(refusedCancel) })
                    invoice.Refunded = invoice.Amount;
            }

            _f.Front.QueuePopupAnswer(false);
            Assert.True(_f.Front.Storno(refusedNo.Id));
            _f.Front.QueuePopupAnswer(null);
            Assert.False(_f.Front.Storno(refusedCancel.Id));

            Assert.Equal(OrderStatus.Deleted, refusedNo.Status);
            Assert.Contains(refusedNo.Id, TalsaVanPlugin.StornedOrders);
            Assert.Contains("Возврат средств через TalsaVan отменен. Необходимо вручную произвести возврат средств в личном кабинете TalsaVan.", _f.Front.Popups);
            Assert.Equal(OrderStatus.Closed, refusedCancel.Status);
            Assert.DoesNotContain(refusedCancel.Id, TalsaVanPlugin.StornedOrders);
        }

        [Fact]
        public void Refund_retry_answered_Yes_that_succeeds_refunds_once()
        {
            // The invoice first shows as refunded, so the first refund fails. The action queued
            // with Yes sets it back to paid before the retry, which is expected to send exactly
            // one refund and show one error popup.
            var order = _f.PaidOrder();
            var invoice = _f.LastInvoice(order);
            lock (_f.Services.SyncRoot)
            {
                invoice.Status = "refunded";
                invoice.Refunded = invoice.Amount;
            }

            _f.Front.QueuePopupAnswer(true, () =>
            {
                lock (_f.Services.SyncRoot)
                {
                    invoice.Status = "paid";
                    invoice.Refunded = 0;
                }
            });
            Assert.True(_f.Front.Storno(order.Id));

            Assert.Equal(OrderStatus.Deleted, order.Status);
            Assert.Contains(order.Id, TalsaVanPlugin.StornedOrders);
            Assert.Single(_f.Services.Refunds, r => r.PaymentId == invoice.PaymentId);
            Assert.Single(_f.Front.Popups, p => p.StartsWith($"Ошибка при возврате оплаты по заказу {order.Number}."));
        }

        [Fact]
        public void Refund_retry_after_error_that_finds_no_payment_number_asks_for_manual_refund_once()
        {
            var order = _f.PaidOrder();
            // The URL points at a path that does not answer, so the first refund fails. The Yes
            // action restores the URL and deletes the order's external data, so the retry finds no
            // payment number.
            var url = Settings.Default.TALSAVAN_LK_URL;
            Settings.Default.TALSAVAN_LK_URL = url + "unavailable/";
            _f.Front.QueuePopupAnswer(true, () =>
            {
                Settings.Default.TALSAVAN_LK_URL = url;
                _f.Front.DeleteOrderExternalData("TalsaVan", order, _f.Credentials);
            });
            try
            {
                // Runs on a task with a 30-second limit, so a storno that hangs fails the test
                // instead of blocking the run.
                var storno = Task.Run(() => _f.Front.Storno(order.Id));
                Assert.True(storno.Wait(TimeSpan.FromSeconds(30)), "the storno ends");
                Assert.True(storno.Result);
            }
            finally
            {
                // Restored here too in case the popup action never ran.
                Settings.Default.TALSAVAN_LK_URL = url;
            }

            // The manual-refund popup, the one with the order number in parentheses, must appear
            // only once.
            Assert.Single(_f.Front.Popups, p => p.StartsWith($"Ошибка при возврате оплаты по заказу({order.Number})."));
            Assert.Contains(order.Id, TalsaVanPlugin.StornedOrders);
        }

        [Fact]
        public void Refund_without_stored_payment_number_asks_for_manual_refund()
        {
            // The TalsaVan payment is added by hand, so no invoice or external data exists for
            // this order. The storno is expected to ask for a manual refund and send nothing to
            // the services.
            var order = _f.NewOrder();
            _f.Front.AddPaymentItem(order.ResultSum, null, _f.TalsaVanType, order, _f.Credentials);
            _f.Front.PayOrder(_f.Credentials, order);
            // The count is taken before the storno to show that no refund was sent.
            var refunds = _f.Services.Refunds.Count;

            Assert.True(_f.Front.Storno(order.Id));

            Assert.Contains($"Ошибка при возврате оплаты по заказу({order.Number}). Необходимо вручную произвести возврат средств в личном кабинете TalsaVan.", _f.Front.Popups);
            Assert.Equal(refunds, _f.Services.Refunds.Count);
            Assert.Contains(order.Id, TalsaVanPlugin.StornedOrders);
        }

        [Fact]
        public void Partial_refund_sends_the_smaller_amount()
        {
            // Calling ReturnPayment for 100 on the single registered payment system is expected to
            // refund 100 of the invoice's payment. The refund should carry an empty cart and leave
            // the invoice partially_refunded.
            var order = _f.PaidOrder();
            var invoice = _f.LastInvoice(order);

            _f.Front.PaymentSystems.Single().ReturnPayment(100, order.Id, _f.TalsaVanType.Id, Guid.NewGuid(), null, null, null, _f.Front, null);

            var refund = _f.Services.Refunds.Last();
            Assert.Equal(invoice.PaymentId, refund.PaymentId);
            Assert.Equal(100, refund.Amount);
            Assert.Equal("[]", refund.Cart);
            Assert.Equal("partially_refunded", invoice.Status);
        }

        #endregion

        #region Transport client

        [Fact]
        public void Transport_client_gets_new_token_on_401_and_repeats_request()
        {
            // The client logs in when constructed. With a one-second token lifetime and a 1.5 s
            // sleep its token has expired, so the close request is expected to be refused and
            // repeated with a new token. The repeat is recorded under the response's
            // CorrelationId.
            _f.Services.TransportTokenLifetime = TimeSpan.FromSeconds(1);
            try
            {
                var client = new TransportApiClient();
                Thread.Sleep(1500);
                var deliveryId = Guid.NewGuid();

                var response = client.CloseDeliveryOrderByID(deliveryId);

                Assert.NotNull(response);
                Assert.Contains(_f.Services.CloseCommands, c => c.DeliveryId == deliveryId && c.CorrelationId == response.CorrelationId);
            }
            finally
            {
                _f.Services.TransportTokenLifetime = TimeSpan.FromHours(1);
            }
        }

        [Fact]
        public void Transport_request_refused_again_after_new_token_goes_back_to_caller()
        {
            // A zero lifetime leaves every token already expired, so the repeat after a new token
            // is refused as well. The client is expected to return null rather than retry forever.
            _f.Services.TransportTokenLifetime = TimeSpan.Zero;
            try
            {
                var client = new TransportApiClient();

                var close = Task.Run(() => client.CloseDeliveryOrderByID(Guid.NewGuid()));

                // The 20-second limit turns an endless retry into a failure.
                Assert.True(close.Wait(TimeSpan.FromSeconds(20)), "the request ends");
                Assert.Null(close.Result);
            }
            finally
            {
                // One hour is set back so later transport calls keep their token.
                _f.Services.TransportTokenLifetime = TimeSpan.FromHours(1);
            }
        }

        [Fact]
        public void Transport_client_throws_for_unauthorized_login()
        {
            // A second services instance that accepts only other-key, so the fixture's
            // TransportKey is refused at login.
            var otherKey = new StandInServices(PluginFixture.FreePort(), "admin", "secret", "other-key");
            otherKey.Start();
            Settings.Default.transportApiUrl = otherKey.BaseUrl;
            try
            {
                // The login happens in the constructor. The refusal is expected wrapped in an
                // AggregateException whose inner message names the key.
                var ex = Assert.Throws<AggregateException>(() => new TransportApiClient());

                Assert.Equal($"Login {PluginFixture.TransportKey} is not authorized.", ex.InnerException.Message);
            }
            finally
            {
                // The URL is pointed back at the fixture's services before the extra instance is
                // disposed.
                Settings.Default.transportApiUrl = _f.Services.BaseUrl;
                otherKey.Dispose();
            }
        }

        #endregion

        #region Payment service formats

        [Fact]
        public void Payment_form_keeps_client_data_with_quotes_inside_its_attributes()
        {
            // Values containing apostrophes are expected as &#39;, so they stay inside the
            // single-quoted value attributes of the form.
            var payment = new TalsaVanPayment();
            payment.SetOrderParams(100, "O'Brien Ann", "17", "ann.o'brien@example.org", "+70000000000", "Оплата заказа #17",
                "https://pay.example.org/form");

            var form = payment.GetDefaultPaymentForm("sign", true);

            Assert.Contains("name='clientid' value='O&#39;Brien Ann'", form);
            Assert.Contains("name='client_email' value='ann.o&#39;brien@example.org'", form);
        }

        [Fact]
        public void XML_invoices_reply_maps_each_invoice()
        {
            // A one-invoice reply; the test expects id 7, status paid, order 17, amount 450.00 and
            // payment id 9 mapped onto the InvoicesResponse fields.
            var reply = XmlSerializeHelper.DeserializeResponse<InvoicesResponse>("<w3s.response><retval>0</retval><invoices><id>7</id>" +
                "<status>paid</status><orderid>17</orderid><pay_amount>450.00</pay_amount><paymentid>9</paymentid></invoices></w3s.response>");

            var invoice = reply.Invoices.Single();
            Assert.Equal((7L, "paid", 17L, 450.00m, (long?)9), (invoice.InvoiceId, invoice.State, invoice.OrderId, invoice.Amount, invoice.PaymentId));
        }

        #endregion
    }
}

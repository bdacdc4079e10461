using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Plugin.TalsaVan;
using Xunit;
using Settings = Resto.Front.Plugin.TalsaVan.Properties.Settings;

namespace TalsaVan.Tests
{
    /// <summary>One test a job, as the front runs the plugin.</summary>
    [Collection("Plugin")]
    public class JobTests
    {
        private readonly PluginFixture _f;

        public JobTests(PluginFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Asserts only what the fixture's plugin already did when it started, so this test never
        /// starts a plugin itself.
        /// </summary>
        [Fact]
        public void Start_on_main_terminal_registers_payment_system_and_starts_timer()
        {
            Assert.Contains(_f.Front.PaymentSystems, p => p.PaymentSystemName == "TalsaVan");
            Assert.Equal(_f.TalsaVanType.Id, TalsaVanPlugin.TalsaVanPaymentType.Id);
            Assert.Contains(_f.Front.LogLines, l => l.Text.Contains("Check transactions timer started"));
            Assert.Contains(("Notification", "TalsaVan плагин запущен!"), _f.Front.Messages);
        }

        [Fact]
        public void Bill_printing_puts_service_QR_on_bill_and_stores_invoice()
        {
            var order = _f.NewOrder();

            var qr = _f.PrintQr(order);

            var invoice = _f.LastInvoice(order);
            Assert.Equal(order.ResultSum, invoice.Amount);
            Assert.Equal(Settings.Default.qrCaption, qr.Descendants("f1").Single().Value);
            Assert.Equal($"{_f.Services.BaseUrl}qr/{invoice.QrId}", qr.Descendants("qrcode").Single().Value);
            Assert.Equal(OrderStatus.Bill, order.Status);
            // The plugin stores the invoice after the bill has printed, so the test has to wait
            // for it.
            PluginFixture.WaitUntil(() => _f.StoredData(order) != null, "the invoice is stored");
            Assert.Equal(invoice.Id, _f.StoredData(order).PkInvoiceId);
            Assert.Equal(invoice.QrId, _f.StoredData(order).PaymentNumber);
        }

        [Fact]
        public void Status_check_adds_TalsaVan_payment_and_closes_paid_order()
        {
            var order = _f.NewOrder();
            var qr = _f.PrintQr(order);
            PluginFixture.WaitUntil(() => _f.StoredData(order) != null, "the invoice is stored");

            _f.GuestOpens(qr);

            PluginFixture.WaitUntil(() => order.Status == OrderStatus.Closed, "the order is closed");
            var payment = order.Payments.Single();
            Assert.Equal(_f.TalsaVanType.Id, payment.Type.Id);
            Assert.Equal(order.ResultSum, payment.Sum);
        }

        [Fact]
        public void Paid_courier_delivery_on_its_way_is_delivered_and_closed_through_transport_API()
        {
            // Turned on so that the plugin handles a delivery at all. The finally block turns it
            // off again so that later tests see the default.
            Settings.Default.handleAllOrdersTypes = true;
            var order = _f.NewDelivery(DeliveryStatus.OnWay);
            try
            {
                _f.GuestOpens(_f.PrintQr(order));

                PluginFixture.WaitUntil(() => _f.Services.CloseCommands.Any(c => c.DeliveryId == order.DeliveryId && c.State == "Success"),
                    "the close command succeeds");
                Assert.Equal(DeliveryStatus.Delivered, order.DeliveryStatus);
                Assert.NotNull(order.ActualDeliverTime);
                Assert.True(order.Payments.Single().IsPreliminary);
            }
            finally
            {
                Settings.Default.handleAllOrdersTypes = false;
                // What the cloud command makes the terminal do: the delivery is closed.
                PluginFixture.WaitUntil(() => order.Payments.Count == 1, "the payment is in place");
                _f.Front.PayOrder(_f.Credentials, order);
            }
        }

        [Fact]
        public void Storno_refunds_payment_at_service_and_marks_order_storned()
        {
            var order = _f.PaidOrder();
            var invoice = _f.LastInvoice(order);

            Assert.True(_f.Front.Storno(order.Id));

            Assert.Contains(_f.Services.Refunds, r => r.PaymentId == invoice.PaymentId && r.Amount == order.ResultSum);
            Assert.Equal("refunded", invoice.Status);
            Assert.Contains(order.Id, TalsaVanPlugin.StornedOrders);
            Assert.Equal(OrderStatus.Deleted, order.Status);
        }

        [Fact]
        public void Order_closed_without_TalsaVan_payment_loses_its_stored_data()
        {
            var order = _f.NewOrder();
            _f.PrintQr(order);
            PluginFixture.WaitUntil(() => _f.StoredData(order) != null, "the invoice is stored");

            _f.Front.AddPaymentItem(order.ResultSum, null, _f.Cash, order, _f.Credentials);
            _f.Front.PayOrder(_f.Credentials, order);

            // The order was closed with cash instead of TalsaVan, so the plugin removes the data
            // it stored for it.
            PluginFixture.WaitUntil(() => _f.StoredData(order) == null, "the plugin drops the order's data");
            Assert.Contains(_f.Front.LogLines, l => l.Text == "Order closed not through talsavan");
        }

        [Fact]
        public void Cafe_session_closing_clears_storned_orders()
        {
            // A random id is added first, so that an empty set can only mean the session close
            // cleared it.
            TalsaVanPlugin.StornedOrders.Add(Guid.NewGuid());

            _f.Front.CloseCafeSession();

            Assert.Empty(TalsaVanPlugin.StornedOrders);
        }

        [Fact]
        public void Dispose_unregisters_payment_system_and_ends_subscriptions()
        {
            var requestsTimeOut = Settings.Default.requestsTimeOut;
            Settings.Default.requestsTimeOut = 3600;
            Settings.Default.qrLocation = "AfterFooter";
            // The settings are put back right after the constructor. This second plugin therefore
            // keeps only what it read while being built, so its QR goes AfterFooter while the
            // fixture's plugin prints BeforeHeader.
            var plugin = new TalsaVanPlugin();
            Settings.Default.requestsTimeOut = requestsTimeOut;
            Settings.Default.qrLocation = "BeforeHeader";
            var order = _f.NewOrder();
            Assert.Equal(2, _f.Front.PaymentSystems.Count);
            // A bill part with AfterFooter and no BeforeHeader can only come from the second
            // plugin, which proves it is subscribed to bill printing.
            Assert.Contains(_f.Front.PrintBill(order.Id), c => c.AfterFooter != null && c.BeforeHeader == null);

            plugin.Dispose();

            // After Dispose only the fixture's plugin is left: one payment system and one bill
            // part.
            Assert.Single(_f.Front.PaymentSystems);
            Assert.Single(_f.Front.PrintBill(order.Id));
        }
    }
}

/*
 * Builds the shared setup for the plugin tests. It starts a StandInServices instance on a free
 * loopback port, points the plugin's Settings.Default at it, and fills an InMemoryFront with a
 * cashier and three payment types; only then does it create the TalsaVanPlugin. Tests reach the
 * front, the services and the plugin through its properties and helpers. These print bills, read
 * an order's external data under the key TalsaVan, read the services' invoices under their lock,
 * and poll until a condition holds. xUnit creates it once for the Plugin collection and disposes
 * it after the last test, plugin first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Plugin.TalsaVan;
using Resto.Front.Plugin.TalsaVan.Models;
using TalsaVan.Services;
using Xunit;
using Settings = Resto.Front.Plugin.TalsaVan.Properties.Settings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalsaVan.Tests
{
    /// <summary>
    /// One stand-in front, one stand-in services instance and one plugin for the whole run, as the
    /// front's plugin host keeps the plugin's static state for the life of its process.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// The transport key the services accept; a refused-login test also expects this key to be
        /// named in its error message.
        /// </summary>
        public const string TransportKey = "transport-key";

        public PluginFixture()
        {
            Services = new StandInServices(FreePort(), "admin", "secret", TransportKey);
            Services.Start();
            var settings = Settings.Default;
            settings.TALSAVAN_LK_URL = Services.BaseUrl;
            settings.TALSAVAN_LK_USER = "admin";
            settings.TALSAVAN_LK_PASS = "secret";
            settings.transportApiUrl = Services.BaseUrl;
            settings.transportApiKey = TransportKey;
            settings.transportOrganisationId = Guid.NewGuid();
            settings.closeDeliveryOrder = true;
            settings.requestsTimeOut = 1;
            // These are not values the QR output uses as given: a test expects them to come out as
            // the size small and the correction ultra.
            settings.qrSize = "huge";
            settings.qrCorrection = " Ultra ";

            Front = new InMemoryFront();
            Cashier = Front.AddUser("Cashier", settings.iikoUserPin, true);
            Cash = Front.AddPaymentType("Cash");
            Bonus = Front.AddPaymentType("Bonus");
            TalsaVanType = Front.AddPaymentType("TalsaVan", true, "TalsaVan");
            // Only Bonus is forced and Cash is not, so tests expect a cash payment to be replaced
            // by the TalsaVan payment while a bonus payment stays.
            settings.forcedPaymentsTypesIds = new StringCollection { Bonus.Id.ToString() };
            Credentials = Front.AuthenticateByPin(settings.iikoUserPin);
            // Created last, once the settings, the cashier and the payment types exist, because a
            // test shows that the plugin's constructor checks the payment types and the forced
            // ids.
            Plugin = new TalsaVanPlugin();
        }

        public StandInServices Services { get; }
        public InMemoryFront Front { get; }
        public TalsaVanPlugin Plugin { get; }
        public User Cashier { get; }
        public PaymentType Cash { get; }
        public PaymentType Bonus { get; }
        public PaymentType TalsaVanType { get; }
        public Resto.Front.Api.Data.Security.ICredentials Credentials { get; }

        public OrderType TakeOut { get; } = new OrderType("Take-out", OrderServiceTypes.TakeOut);
        public OrderType Courier { get; } = new OrderType("Courier", OrderServiceTypes.DeliveryByCourier);
        /// <summary>
        /// Hall is of the Common service type, which the bill test expects the plugin to log as not
        /// checked and to give no QR.
        /// </summary>
        public OrderType Hall { get; } = new OrderType("Hall", OrderServiceTypes.Common);

        public Order NewOrder(OrderType type = null)
        {
            var order = Front.CreateOrder(type ?? TakeOut);
            // Coffee 150 × 2 with Syrup 30 × 1; a cart test expects the trailing 20 to come out as
            // the tax vat20.
            order.AddProduct("Coffee", 150, 2, 20).AddModifier("Syrup", 30, 1, 20);
            return order;
        }

        public DeliveryOrder NewDelivery(DeliveryStatus status)
        {
            var order = Front.CreateDeliveryOrder(Courier, "guest@example.org", "+70000000000",
                new Client { Name = "Ivan", Surname = "Petrov" }, status);
            order.AddProduct("Pizza", 500, 1, 10);
            return order;
        }

        /// <summary>Prints the bill and gives the QR block of the plugin's cheque, or null.</summary>
        public XElement PrintQr(Order order)
        {
            // SingleOrDefault yields null when the plugin adds no cheque and throws if it adds
            // more than one.
            var cheque = Front.PrintBill(order.Id).SingleOrDefault();
            // The QR block may sit in any of the four slots, and the first non-null one is taken.
            return cheque?.BeforeHeader ?? cheque?.AfterHeader ?? cheque?.BeforeFooter ?? cheque?.AfterFooter;
        }

        public OrderToCheck StoredData(IOrder order)
        {
            // Null when the plugin never stored data for the order or has dropped it since.
            var json = Front.TryGetOrderExternalDataByKey(order, "TalsaVan");
            return json == null ? null : JsonConvert.DeserializeObject<OrderToCheck>(json);
        }

        public Invoice LastInvoice(IOrder order)
        {
            // The services change Invoices on their own side, so the list is read under SyncRoot.
            // Last picks the newest invoice for the order number, since a reprint adds another
            // one, and it throws if there is none.
            lock (Services.SyncRoot) return Services.Invoices.Last(i => i.OrderId == order.Number);
        }

        /// <summary>The guest opens the link from the bill's QR on a phone.</summary>
        public void GuestOpens(XElement qr)
        {
            // The text of the qrcode element is the URL that is opened; Single throws if the block
            // has no such element or several.
            using (var client = new WebClient())
                client.DownloadString(qr.Descendants("qrcode").Single().Value);
        }

        /// <summary>
        /// Prints the bill, lets the guest pay, and waits until the plugin has closed the order and
        /// stored the payment's id for refunds.
        /// </summary>
        public Order PaidOrder()
        {
            var order = NewOrder();
            GuestOpens(PrintQr(order));
            // Both parts are needed, because the order can close before the payment id is stored.
            // While StoredData is still null the comparison is false and polling goes on.
            WaitUntil(() => order.Status == OrderStatus.Closed && StoredData(order)?.PaymentNumber == LastInvoice(order).PaymentId,
                "the order is closed and its payment id stored");
            return order;
        }

        /// <summary>
        /// mark is an earlier Messages.Count, so only the messages added after it are returned.
        /// </summary>
        public List<(string Kind, string Text)> MessagesSince(int mark) => Front.Messages.Skip(mark).ToList();

        /// <summary>
        /// Polls every 200 ms and throws a TimeoutException naming what, once the deadline has
        /// passed with the condition still false.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what, int seconds = 40)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Timed out waiting until " + what);
                Thread.Sleep(200);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped again so
            // the services can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The plugin is disposed first, while the services it calls are still running.
            Plugin.Dispose();
            Services.Dispose();
        }
    }

    /// <summary>
    /// Every test class marked with this collection name shares one fixture instance; with
    /// parallelization off for the assembly, the tests run one after another.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}

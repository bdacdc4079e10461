/*
 * Runs one take-out sale end to end against the in-memory front and exits with 0 only when the
 * whole sale and its refund go through. It puts the command-line arguments into the plugin's
 * settings and sets up a cashier and payment types in the front. It then constructs the plugin,
 * builds and bills an order, and opens the QR link from the bill as a guest would. It polls the
 * order until it is closed, stornos it, waits for the plugin's follow-up log line, and finally
 * closes the cafe session and disposes the plugin.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Plugin.TalsaVan;
using Settings = Resto.Front.Plugin.TalsaVan.Properties.Settings;

namespace TalsaVan.Example
{
    /// <summary>
    /// Does the front's part: sets up the stand-in front, loads the plugin as the front does and
    /// runs one take-out sale through it, from the bill's QR to the refund.
    /// Usage: TalsaVan.Example.exe SERVICES_URL USER PASSWORD
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Three arguments are expected; with fewer, the indexing throws
            // IndexOutOfRangeException before anything runs.
            var servicesUrl = args[0];
            Settings.Default.TALSAVAN_LK_URL = servicesUrl;
            Settings.Default.TALSAVAN_LK_USER = args[1];
            Settings.Default.TALSAVAN_LK_PASS = args[2];
            Settings.Default.transportApiUrl = servicesUrl;
            Settings.Default.requestsTimeOut = 2;

            var front = new InMemoryFront { IsMainTerminal = true };
            // The user gets the PIN from the settings so that AuthenticateByPin can find them.
            // Their personal shift is open, because otherwise PayOrder throws
            // PaymentActionFailedException.
            front.AddUser("Cashier", Settings.Default.iikoUserPin, true);
            front.AddPaymentType("Cash");
            // The third argument binds this type to the payment system key "TalsaVan". Storno only
            // returns payments whose type key matches a registered processor.
            front.AddPaymentType("TalsaVan", true, "TalsaVan");

            Step("Loading the plugin");
            var plugin = new TalsaVanPlugin();

            Step("Take-out order");
            var order = front.CreateOrder(new OrderType("Take-out", OrderServiceTypes.TakeOut));
            // The order sum traced through Order.ResultSum: coffee 150×2 = 300, plus syrup 30×1 =
            // 30, plus croissant 120×1 = 120, giving 450.
            order.AddProduct("Coffee", 150, 2, 20).AddModifier("Syrup", 30, 1, 20);
            order.AddProduct("Croissant", 120, 1, 10);
            Console.WriteLine($"Order #{order.Number}, sum {order.ResultSum}");

            Step("Printing the bill");
            // PrintBill moves the order to Bill and keeps only the non-null cheques that handlers
            // return. The QR is taken from the first cheque's first non-empty part.
            var cheque = front.PrintBill(order.Id).FirstOrDefault();
            var qr = cheque?.BeforeHeader ?? cheque?.AfterHeader ?? cheque?.BeforeFooter ?? cheque?.AfterFooter;
            Console.WriteLine(qr?.ToString() ?? "no QR on the bill");
            if (qr == null)
                return 1;

            Step("The guest pays by opening the QR link");
            using (var http = new HttpClient())
                Console.WriteLine(http.GetStringAsync(qr.Descendants("qrcode").Single().Value).Result);

            Step("Waiting for the status check to pay the order");
            // This polls at most 60 times, one second apart, while the payment is confirmed and
            // PayOrder closes the order.
            for (var i = 0; i < 60 && order.Status != OrderStatus.Closed; i++)
                Thread.Sleep(1000);
            Console.WriteLine($"Order #{order.Number} is {order.Status}; payments: " +
                              string.Join(", ", order.Payments.Select(p => $"{p.Type.Name} {p.Sum} ({p.Status})")));
            if (order.Status != OrderStatus.Closed)
                return 1;
            // The plugin stores the payment's id for the refund five seconds after the check.
            for (var i = 0; i < 10 && front.TryGetOrderExternalDataByKey(order, "TalsaVan") == null; i++)
                Thread.Sleep(1000);

            Step("Storno through the front (refund through TalsaVan)");
            // The order is known to be closed here, so Storno does not throw. It gives false only
            // if ReturnPayment raised OperationCanceledException.
            var storned = front.Storno(order.Id);
            Console.WriteLine($"Storno {(storned ? "completed" : "aborted")}, order is {order.Status}");
            // Last throws InvalidOperationException if no log line matches either text.
            Console.WriteLine(front.LogLines.Last(l => l.Text.StartsWith("Payment returned") || l.Text.Contains("RefundOrderPayment")).Text);

            // The plugin looks at a closed order again five seconds after it closes.
            for (var i = 0; i < 10 && !front.LogLines.Any(l => l.Text.StartsWith($"Order {order.Number} ('{order.Id}') was closed")); i++)
                Thread.Sleep(1000);

            Step("Closing the cafe session and unloading the plugin");
            front.CloseCafeSession();
            plugin.Dispose();
            // The exit code is 0 only when the storno completed.
            return storned ? 0 : 1;
        }

        private static void Step(string text)
        {
            Console.WriteLine($"\n===== {text} =====");
        }
    }
}

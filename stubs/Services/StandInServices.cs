// Stand-in, on 127.0.0.1, for the two outside services the plugin calls: the TalsaVan payment
// service (token, invoices, SBP payments and QR links, invoice status, refunds) and iiko's cloud
// transport API (access token, closing deliveries, command status). It does the work from what
// the plugin sends and keeps it in memory; the guest's side is opening the QR link.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalsaVan.Services
{
    /// <summary>
    /// Requests are handled one at a time under SyncRoot, and every record lives in memory and is
    /// lost when the process stops. Invoice, QR and payment ids all come from one shared counter,
    /// so they never collide but do skip numbers. An unpaid invoice turns expired when the local
    /// clock passes its expiry. A close command leaves InProgress only when its status is asked for
    /// after CommandRunDelay, and it fails if an earlier command already closed the same delivery.
    /// </summary>
    public class StandInServices : IDisposable
    {
        /// <summary>Held while a request is handled; lock it to read the records.</summary>
        public object SyncRoot { get; } = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _user;
        private readonly string _password;
        private readonly string _transportKey;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, DateTime> _transportTokens = new Dictionary<string, DateTime>();
        private long _lastId;

        public StandInServices(int port, string user, string password, string transportKey)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            _user = user;
            _password = password;
            _transportKey = transportKey;
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        /// <summary>How long a transport API token is accepted.</summary>
        public TimeSpan TransportTokenLifetime { get; set; } = TimeSpan.FromHours(1);

        /// <summary>How long a delivery close command stays in progress before it runs.</summary>
        public TimeSpan CommandRunDelay { get; set; } = TimeSpan.FromSeconds(1);

        public List<Invoice> Invoices { get; } = new List<Invoice>();
        public List<Refund> Refunds { get; } = new List<Refund>();
        public List<CloseCommand> CloseCommands { get; } = new List<CloseCommand>();

        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            if (!options.ContainsKey("port") || !options.ContainsKey("user") || !options.ContainsKey("password") || !options.ContainsKey("transport-key"))
            {
                Console.Error.WriteLine("usage: Services.exe --port N --user U --password P --transport-key K");
                Environment.Exit(2);
            }
            using (var services = new StandInServices(int.Parse(options["port"]), options["user"], options["password"], options["transport-key"]))
            {
                services.Start();
                Console.WriteLine("Stand-in services listening on " + services.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            int status;
            object body;
            try
            {
                string requestBody;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    requestBody = reader.ReadToEnd();
                lock (SyncRoot)
                    (status, body) = Handle(context.Request, requestBody);
            }
            catch (Exception ex)
            {
                (status, body) = (500, new { error = ex.Message });
            }
            var bytes = Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = body is string ? "text/plain; charset=utf-8" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Handle(HttpListenerRequest request, string requestBody)
        {
            var path = request.Url.AbsolutePath;
            if (path.StartsWith("/api/1/"))
                return HandleTransport(request, path, JObject.Parse(requestBody));

            var query = request.QueryString;
            if (request.HttpMethod == "GET" && path.StartsWith("/qr/"))
                return PayInvoice(Invoices.FirstOrDefault(i => i.QrId?.ToString() == path.Substring(4).Trim('/')));
            if (request.HttpMethod == "GET" && path.StartsWith("/invoice/") && query["returnFormat"] == null)
                return PayInvoice(FindInvoice(path.Substring(9).Trim('/')));

            if (!IsBasicAuthValid(request))
                return (401, new { error = "Unauthorized" });

            var form = request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(requestBody) : new NameValueCollection();
            if (request.HttpMethod == "POST" && !_tokens.Remove(form["token"] ?? ""))
                return (401, new { error = "Invalid token" });

            switch (request.HttpMethod + " " + path)
            {
                case "GET /info/settings/token":
                    var token = Guid.NewGuid().ToString("N");
                    _tokens.Add(token);
                    return (200, new { token });
                case "POST /change/invoice/preview/":
                    return CreateInvoice(form);
                case "GET /info/invoice/byid/":
                    var invoice = FindInvoice(query["id"]);
                    return invoice == null ? (200, (object)Fail("Invoice not found")) : (200, invoice.ToJson());
                case "POST /change/payment/reverse/":
                    return RefundPayment(form);
            }
            if (request.HttpMethod == "GET" && path.StartsWith("/invoice/"))
                return CreateSbpPayment(FindInvoice(path.Substring(9).Trim('/')), query["pstype"]);
            return (404, new { error = "Not found: " + path });
        }

        private bool IsBasicAuthValid(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Basic "))
                return false;
            var credentials = Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6)));
            return credentials == _user + ":" + _password;
        }

        private Invoice FindInvoice(string id)
        {
            return Invoices.FirstOrDefault(i => i.Id.ToString() == id);
        }

        private (int, object) CreateInvoice(NameValueCollection form)
        {
            var amount = ParseAmount(form["pay_amount"]);
            var serviceName = JObject.Parse(form["service_name"]);
            var cart = serviceName["cart"] == null ? null : JArray.Parse((string)serviceName["cart"]);
            if (cart != null)
            {
                var cartSum = cart.Sum(line => (decimal)line["sum"]);
                if (cartSum != amount)
                    return (200, Fail($"Cart sum {cartSum.ToString(CultureInfo.InvariantCulture)} does not match pay_amount {form["pay_amount"]}"));
            }
            var invoice = new Invoice
            {
                Id = ++_lastId,
                Amount = amount,
                OrderId = long.Parse(form["orderid"]),
                ClientId = form["clientid"],
                Email = form["client_email"],
                Phone = form["client_phone"],
                ServiceName = serviceName,
                Cart = cart,
                Expiry = DateTime.ParseExact(form["expiry"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            };
            invoice.Url = $"{BaseUrl}invoice/{invoice.Id}/";
            Invoices.Add(invoice);
            return (200, new { invoice_id = invoice.Id, invoice_url = invoice.Url });
        }

        private (int, object) CreateSbpPayment(Invoice invoice, string psType)
        {
            if (invoice == null)
                return (200, Fail("Invoice not found"));
            if (invoice.CurrentStatus != "created" && invoice.CurrentStatus != "sent")
                return (200, Fail($"Invoice {invoice.Id} is {invoice.CurrentStatus}"));
            invoice.QrId = ++_lastId;
            invoice.PsType = psType;
            invoice.Status = "sent";
            var qrLink = $"{BaseUrl}qr/{invoice.QrId}";
            return (200, new
            {
                payment_id = invoice.QrId,
                qr_code = $"SBP|{invoice.QrId}|{invoice.Amount.ToString(CultureInfo.InvariantCulture)}",
                qr_link = qrLink
            });
        }

        /// <summary>The guest's side: opening the QR link or the invoice page pays the invoice.</summary>
        private (int, object) PayInvoice(Invoice invoice)
        {
            if (invoice == null)
                return (404, "No such payment");
            if (invoice.CurrentStatus != "created" && invoice.CurrentStatus != "sent")
                return (409, $"Invoice {invoice.Id} is {invoice.CurrentStatus}");
            // The QR names the payment request; the payment made through it gets its own id, which
            // the invoice status reports and a refund takes.
            invoice.PaymentId = ++_lastId;
            invoice.Status = "paid";
            return (200, $"Invoice {invoice.Id} paid: {invoice.Amount.ToString(CultureInfo.InvariantCulture)}");
        }

        private (int, object) RefundPayment(NameValueCollection form)
        {
            var invoice = Invoices.FirstOrDefault(i => i.PaymentId?.ToString() == form["pid"]);
            if (invoice == null)
                return (200, Fail($"Payment {form["pid"]} not found"));
            if (invoice.Status != "paid" && invoice.Status != "partially_refunded")
                return (200, Fail($"Payment {form["pid"]} is not paid"));
            var amount = ParseAmount(form["amount"]);
            if (amount <= 0 || amount > invoice.Amount - invoice.Refunded)
                return (200, Fail($"Refund amount {form["amount"]} is more than the {(invoice.Amount - invoice.Refunded).ToString(CultureInfo.InvariantCulture)} left"));
            invoice.Refunded += amount;
            invoice.Status = invoice.Refunded == invoice.Amount ? "refunded" : "partially_refunded";
            Refunds.Add(new Refund { PaymentId = invoice.PaymentId.Value, Amount = amount, Cart = form["cart"] });
            return (200, new { result = "success" });
        }

        private (int, object) HandleTransport(HttpListenerRequest request, string path, JObject body)
        {
            if (path == "/api/1/access_token")
            {
                var login = (string)body["apiLogin"];
                if (login != _transportKey)
                    return (401, new { errorDescription = $"Login {login} is not authorized." });
                var token = Guid.NewGuid().ToString("N");
                _transportTokens[token] = DateTime.UtcNow + TransportTokenLifetime;
                return (200, new { correlationId = Guid.NewGuid(), token });
            }

            var header = request.Headers["Authorization"] ?? "";
            var bearer = header.StartsWith("Bearer ") ? header.Substring(7) : "";
            if (!_transportTokens.TryGetValue(bearer, out var expires) || expires < DateTime.UtcNow)
                return (401, new { errorDescription = "Token is expired or invalid" });

            switch (path)
            {
                case "/api/1/deliveries/close":
                    var command = new CloseCommand
                    {
                        CorrelationId = Guid.NewGuid(),
                        OrganizationId = (Guid)body["organizationId"],
                        DeliveryId = (Guid)body["orderId"],
                        Created = DateTime.UtcNow
                    };
                    CloseCommands.Add(command);
                    return (200, new { correlationId = command.CorrelationId });
                case "/api/1/commands/status":
                    var correlationId = (Guid)body["correlationId"];
                    var found = CloseCommands.FirstOrDefault(c => c.CorrelationId == correlationId);
                    if (found == null)
                        return (400, new { errorDescription = $"Command {correlationId} not found" });
                    if (found.State == "InProgress" && DateTime.UtcNow - found.Created >= CommandRunDelay)
                    {
                        var closedBefore = CloseCommands.Any(c => c.DeliveryId == found.DeliveryId && c.State == "Success");
                        found.State = closedBefore ? "Error" : "Success";
                        found.Error = closedBefore ? $"Delivery order {found.DeliveryId} is already closed" : null;
                    }
                    return (200, new { state = found.State, exception = found.Error == null ? null : new { message = found.Error } });
            }
            return (404, new { errorDescription = "Not found: " + path });
        }

        private static decimal ParseAmount(string value)
        {
            return decimal.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
        }

        private static object Fail(string message)
        {
            return new { result = "fail", msg = message };
        }
    }

    public class Invoice
    {
        public long Id { get; set; }
        public string Url { get; set; }
        public decimal Amount { get; set; }
        public long OrderId { get; set; }
        public string ClientId { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public JObject ServiceName { get; set; }
        public JArray Cart { get; set; }
        public DateTime Expiry { get; set; }
        public string PsType { get; set; }
        public long? QrId { get; set; }
        public long? PaymentId { get; set; }
        public decimal Refunded { get; set; }
        public string Status { get; set; } = "created";

        /// <summary>The status, with an unpaid invoice expired once past its expiry.</summary>
        public string CurrentStatus => (Status == "created" || Status == "sent") && DateTime.Now > Expiry ? "expired" : Status;

        public object ToJson()
        {
            return new
            {
                id = Id,
                status = CurrentStatus,
                orderid = OrderId,
                pay_amount = Amount,
                paymentid = Status == "created" || Status == "sent" ? null : PaymentId
            };
        }
    }

    public class Refund
    {
        public long PaymentId { get; set; }
        public decimal Amount { get; set; }
        public string Cart { get; set; }
    }

    public class CloseCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid OrganizationId { get; set; }
        public Guid DeliveryId { get; set; }
        public DateTime Created { get; set; }
        public string State { get; set; } = "InProgress";
        public string Error { get; set; }
    }
}

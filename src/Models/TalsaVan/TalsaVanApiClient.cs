/*
 * Wraps TalsaVanApiService calls for payments on front-end orders: it requests QR codes, creates
 * invoices, polls invoice statuses and sends refunds. It turns the service's JToken replies into
 * JObject or Invoices values. CreateInvoice builds an optional fiscal cart from the order items
 * through TalsaVanPayment and adds client details taken from a delivery order or a matching
 * reserve. Results are checked by looking for one key in each reply. Synchronous entry points
 * block on the async service calls with GetAwaiter().GetResult(). Both the service connection
 * settings and the cart-transfer switch are read once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs;
using System.Net.Http;
using Newtonsoft.Json;
using Resto.Front.Plugin.TalsaVan.Properties;
using Formatting = Newtonsoft.Json.Formatting;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan
{
    public class TalsaVanApiClient
    {
        /// <summary>
        /// Copied from settings when the client is built, so a later change to the setting only
        /// affects new instances. When false, CreateInvoice never sends a cart.
        /// </summary>
        private readonly bool _transferCart;
        private readonly TalsaVanApiService _talsaVanService;
        public TalsaVanApiClient()
        {
            // Connection URL, user and password come from plugin settings. The last two
            // constructor arguments are passed as null.
            _talsaVanService = new TalsaVanApiService(Settings.Default.TALSAVAN_LK_URL,
                                                            Settings.Default.TALSAVAN_LK_USER,
                                                            Settings.Default.TALSAVAN_LK_PASS,
                                                            null,
                                                            null);
            _transferCart = Settings.Default.transferCart;
        }

        public JObject CreateQrCode(string pkInvoiceLink, Dictionary<string, object> requestData)
        {
            try
            {
                // Sends a GET to the given link with requestData. Exceptions from the service
                // other than JsonReaderException are not caught here and reach the caller as they
                // are.
                var result = _talsaVanService.MakeRequestAsync(HttpMethod.Get, pkInvoiceLink, requestData).GetAwaiter().GetResult();

                // A reply counts as success only if it is a JSON object holding "payment_id". Any
                // other shape, such as an array or an object without that key, is logged and
                // thrown as an Exception that contains the raw reply.
                if (result.Type == JTokenType.Object && ((JObject)result).ContainsKey("payment_id"))
                {
                    // Re-parses the reply's text, so the caller receives a JObject built from the
                    // serialized reply rather than the token the service returned.
                    return JObject.Parse(result.ToString());
                }

                var messageError = $"Try get QR error: {result}";
                PluginContext.Log.Error(messageError);
                throw new Exception(messageError);
            }
            catch (JsonReaderException ex)
            {
                var messageError = $"Error creating QR: {ex.Message}";
                PluginContext.Log.Error(messageError);
                throw new Exception(messageError);
            }
            
        }

        /// <summary>
        /// Builds the invoice request and posts it. payAmount is the amount billed and also the
        /// total the fiscal cart must match. expiryDate is sent formatted as "yyyy-MM-dd HH:mm:ss".
        /// The method returns the reply object when it holds "invoice_id" and throws otherwise.
        /// </summary>
        public JObject CreateInvoice(Api.Data.Orders.IOrder orderById, decimal payAmount, DateTime expiryDate)
        {
            var data = new Dictionary<string, object>();
            TalsaVanPayment fiscal = new TalsaVanPayment();
            // The order total set here is the value the cart sum is compared with before the cart
            // is attached. A mismatch drops the cart silently.
            fiscal.SetOrderTotal(payAmount);
            // Index of the next cart line. It assumes each UpdateFiscalCart call appends exactly
            // one entry to FiscalCart, so that FiscalCart[orderItemsNum] is the line just added.
            int orderItemsNum = 0;
            if (orderById.Items != null && _transferCart)
            {
                foreach (var item in orderById.Items)
                {
                    PluginContext.Log.Info("Тип элемента позиции: " + item.GetType().Name);

                    // Only product items and compound items add cart lines. An item of any other
                    // type is logged by its type name and then skipped.
                    switch (item)
                    {
                        // 1. Простая позиция (IOrderProductItem)
                        case IOrderProductItem productItem:
                            // The unit price is the lower of Price and ResultSum. With Price 100,
                            // Amount 2 and ResultSum 180, 180 >= 100, so 100 is sent. With Price
                            // 100, Amount 1 and ResultSum 80, the discounted 80 is sent. The tax
                            // tag is "vat" followed by the integer part of TaxPercent (20 gives
                            // "vat20"), or "none" when there is no rate.
                            fiscal.UpdateFiscalCart(
                                "create",
                                productItem.Product.Name,
                                productItem.ResultSum >= productItem.Price
                                    ? productItem.Price
                                    : productItem.ResultSum,
                                productItem.Amount,
                                0,
                                productItem?.TaxPercent != null ? $"vat{(int)productItem.TaxPercent.Value}" : "none"
                            );
                            // Products whose type name is "Service" are tagged "service". Every
                            // other product type is tagged "goods".
                            fiscal.FiscalCart[orderItemsNum][
                                    "item_type"] = productItem.Product.Type.ToString() == "Service"
                                ? "service"
                                : "goods";
                            orderItemsNum++;
                            PluginContext.Log.Info(
                                $"Product: name {productItem.Product.Name} price {productItem.Price} quantity {productItem.Amount} sum {productItem.ResultSum} tax {productItem.TaxPercent} item_type {productItem.Product.Type}"
                            );

                            // Each assigned modifier becomes its own cart line right after its
                            // parent product, using the same price, tax and type rules.
                            foreach (IOrderModifierItem modifierItem in productItem.AssignedModifiers)
                            {
                                fiscal.UpdateFiscalCart(
                                    "create",
                                    modifierItem.Product.Name,
                                    modifierItem.ResultSum >= modifierItem.Price
                                        ? modifierItem.Price
                                        : modifierItem.ResultSum,
                                    modifierItem.Amount,
                                    0,
                                    modifierItem.TaxPercent.HasValue ? $"vat{(int)modifierItem.TaxPercent.Value}" : "none"
                                );
                                fiscal.FiscalCart[orderItemsNum][
                                        "item_type"] = modifierItem.Product.Type.ToString() == "Service"
                                    ? "service"
                                    : "goods";
                                orderItemsNum++;
                                PluginContext.Log.Info(
                                    $"AssignedModifiers: name {modifierItem.Product.Name} price {modifierItem.Price} quantity {modifierItem.Amount} sum {modifierItem.ResultSum} tax {modifierItem.TaxPercent} item_type {modifierItem.Product.Type}"
                                );
                            }

                            break;
                        // 2. Комбо-позиция (IOrderCompoundItem)
                        case IOrderCompoundItem compoundItem:

                            // Основной компонент (если есть)
                            if (compoundItem.PrimaryComponent != null)
                            {
                                var primary = compoundItem.PrimaryComponent;
                                // Each compound component is sent with the compound item's Amount
                                // as its quantity, not an amount of its own.
                                fiscal.UpdateFiscalCart(
                                    "create",
                                    primary.Product.Name,
                                    primary.ResultSum >= primary.Price
                                        ? primary.Price
                                        : primary.ResultSum,
                                    compoundItem.Amount,
                                    0,
                                    primary?.TaxPercent != null ? $"vat{(int)primary.TaxPercent.Value}" : "none"
                                );
                                fiscal.FiscalCart[orderItemsNum][
                                        "item_type"] = primary.Product.Type.ToString() == "Service"
                                    ? "service"
                                    : "goods";
                                orderItemsNum++;
                                PluginContext.Log.Info(
                                    $"PrimaryComponent: name {primary.Product.Name} price {primary.Price} quantity {compoundItem.Amount} sum {primary.ResultSum} tax {primary.TaxPercent} item_type {primary.Product.Type}"
                                );
                            }

                            // Дополнительный компонент (если есть)
                            if (compoundItem.SecondaryComponent != null)
                            {
                                var secondary = compoundItem.SecondaryComponent;
                                fiscal.UpdateFiscalCart(
                                    "create",
                                    secondary.Product.Name,
                                    secondary.ResultSum >= secondary.Price
                                        ? secondary.Price
                                        : secondary.ResultSum,
                                    compoundItem.Amount,
                                    0,
                                    secondary?.TaxPercent != null ? $"vat{(int)secondary.TaxPercent.Value}" : "none"
                                );
                                fiscal.FiscalCart[orderItemsNum][
                                        "item_type"] = secondary.Product.Type.ToString() == "Service"
                                    ? "service"
                                    : "goods";
                                orderItemsNum++;
                                PluginContext.Log.Info(
                                    $"SecondaryComponent: name {secondary.Product.Name} price {secondary.Price} quantity {compoundItem.Amount} sum {secondary.ResultSum} tax {secondary.TaxPercent} item_type {secondary.Product.Type}"
                                );
                            }

                            // Общие модификаторы
                            foreach (IOrderModifierItem commonMod in compoundItem.CommonModifiers)
                            {
                                fiscal.UpdateFiscalCart(
                                    "create",
                                    commonMod.Product.Name,
                                    commonMod.ResultSum >= commonMod.Price
                                        ? commonMod.Price
                                        : commonMod.ResultSum,
                                    commonMod.Amount,
                                    0,
                                    commonMod.TaxPercent.HasValue ? $"vat{(int)commonMod.TaxPercent.Value}" : "none"
                                );
                                fiscal.FiscalCart[orderItemsNum][
                                        "item_type"] = commonMod.Product.Type.ToString() == "Service"
                                    ? "service"
                                    : "goods";
                                orderItemsNum++;
                                PluginContext.Log.Info(
                                    $"CommonModifiers: name {commonMod.Product.Name} price {commonMod.Price} quantity {commonMod.Amount} sum {commonMod.ResultSum} tax {commonMod.TaxPercent} item_type {commonMod.Product.Type}"
                                );
                            }

                            break;
                    }
                }

                // The cart is attached only when the sum reported by TalsaVanPayment equals the
                // order total. Otherwise the invoice is created without a cart, and the order of
                // lines does not matter for this check.
                if (fiscal.GetFiscalCartSum(true) == fiscal.GetOrderTotal())
                {
                    data["cart"] = fiscal.GetFiscalCartEncoded();

                }
            }

            // data carries the payment description, plus the cart when one was attached. Below,
            // the whole dictionary is serialized into the "service_name" field of the request.
            data["service_name"] = $"Оплата заказа #{orderById.Number}";
            string clientEmail = string.Empty;
            string clientPhone = string.Empty;
            string clientId = string.Empty;
            // Delivery orders supply email, phone and the client's name. Other orders get only a
            // name, taken from the first reserve whose order Id matches. When no reserve matches,
            // all three values stay empty.
            switch (orderById)
            {
                case IDeliveryOrder deliveryOrder:
                    clientEmail = deliveryOrder?.Email ?? string.Empty;
                    clientPhone = deliveryOrder?.Phone ?? string.Empty;
                    var name = deliveryOrder.Client?.Name ?? string.Empty;
                    var surname = deliveryOrder.Client?.Surname ?? string.Empty;
                    // Trim drops the separator when a part is missing: surname "" and name "Anna"
                    // gives "Anna".
                    clientId = $"{surname} {name}".Trim();
                    break;
                default:
                    var reserve = PluginContext.Operations.GetReserves().FirstOrDefault(r => r.Order != null && r.Order.Id == orderById.Id);
                    if (reserve != null)
                    {
                        var name2 = reserve.Client?.Name ?? string.Empty;
                        var surname2 = reserve.Client?.Surname ?? string.Empty;
                        clientId = $"{surname2} {name2}".Trim();
                    }
                    break;
            }

            var invoiceData = new Dictionary<string, object>
            {
                { "pay_amount", payAmount.ToString("0.00", CultureInfo.InvariantCulture) },
                { "clientid", clientId },
                { "orderid", orderById.Number},
                { "service_name", JsonConvert.SerializeObject(data) },
                { "client_email", clientEmail },
                { "client_phone", clientPhone },
                { "expiry", expiryDate.ToString("yyyy-MM-dd HH:mm:ss") }
            };

            try
            {
                var result = _talsaVanService.CreateInvoiceAsync(invoiceData).GetAwaiter().GetResult();

                // Success requires a JSON object with "invoice_id". Other replies are logged and
                // thrown with their raw text.
                if (result.Type == JTokenType.Object && ((JObject)result).ContainsKey("invoice_id"))
                {
                    return JObject.Parse(result.ToString());
                }

                var messageError = $"Try get Invoice error: {result}";
                PluginContext.Log.Error(messageError);
                throw new Exception(messageError);

            }
            catch (JsonReaderException ex)
            {
                var messageError = $"Error creating invoice: {ex.Message}";
                PluginContext.Log.Error(messageError);
                throw new Exception(messageError);
            }

        }

        public List<Invoices> GetInvoicesStatus(List<long> invoicesIds)
        {
            // Looks up each invoice one after another, blocking on every task's Result. Invoices
            // whose lookup failed are dropped, so the list can be shorter than the input and does
            // not line up with it by index. An empty input gives an empty list.
            return invoicesIds.Select(r => GetInvoiceStatus(r)).Select(t => t.Result).Where(i => i != null).ToList();
        }

        /// <summary>
        /// Returns true only for a "success" status. On "fail" it sets errorMsg from "msg" and logs
        /// it. Any other status returns false with errorMsg left empty.
        /// </summary>
        public bool RefundOrderPayment(long paymentNumber, decimal orderResultSum, decimal amount, out string status, out string errorMsg)
        {
            errorMsg = string.Empty;
            
            // An empty list, so the cart sent for a partial refund is the JSON text "[]".
            var fiscalList = new List<Dictionary<string, object>>() { };

            var res = RefundTalsavanAsync(paymentNumber, orderResultSum, amount, JsonConvert.SerializeObject(fiscalList)).GetAwaiter().GetResult();


            // Throws when the service response lacks "result", because RefundTalsavanAsync returns
            // null in that case.
            status = res["result"].ToString();
            if (status == "fail")
            {
                errorMsg = res["msg"].ToString();
                PluginContext.Log.Error($"Error in method RefundOrderPayment from TalsaVan:\n  '{errorMsg}'");
            }

            return status == "success";


        }

        /// <summary>
        /// Posts the refund to the URL stored under "refund_suffix", built from the base URL and
        /// the configured version. It returns the reply when it is an object holding "result", and
        /// null otherwise.
        /// </summary>
        public async Task<JObject> RefundTalsavanAsync(long paymentNumber, decimal orderResultSum, decimal amount, string refundCart)
        {

            Dictionary<string, object> dataToParameters = new Dictionary<string, object>
            {
                { "amount",  orderResultSum},
                { "pid", paymentNumber}
            };

            // A full refund sends the whole order sum. Only a positive amount that differs from
            // the order sum makes the refund partial, which sends that amount and the cart. With
            // an order sum of 500: an amount of 200 sends 200 plus the cart, while an amount of 0
            // or 500 sends 500 and no cart.
            if (amount > 0 && amount != orderResultSum)
            {
                dataToParameters["amount"] = amount;
                dataToParameters["cart"] = refundCart;
            }

            JToken result = await _talsaVanService.MakeRequestAsync(HttpMethod.Post, Settings.Default.TALSAVAN_LK_URL.AddSuffixInTalsaVanURL(Settings.Default.TALSAVAN_VERSION)["refund_suffix"], dataToParameters);

            if (result.Type == JTokenType.Object && ((JObject)result).ContainsKey("result"))
            {
                return JObject.Parse(result.ToString());
            }

            return null;
        }



        /// <summary>
        /// Asks the service for one invoice. The reply is deserialized into Invoices when it is an
        /// object with "id". Otherwise the method logs it and returns null.
        /// </summary>
        private async Task<Invoices> GetInvoiceStatus(long invoiceId)
        {

            try
            {

                var result =
                    await _talsaVanService.CheckStatusInvoiceAsync(invoiceId);

                if (result.Type == JTokenType.Object && ((JObject)result).ContainsKey("id"))
                {
                    return JsonConvert.DeserializeObject<Invoices>(result.ToString());
                }

                var messageError = $"Error try Get invoice: {result}";
                PluginContext.Log.Error(messageError);

            }
            catch (NullReferenceException ex)
            {

                PluginContext.Log.Error("GetInvoicesStatus " + ex.Message);

            }

            return null;
        }

        /// <summary>
        /// Logs any object as indented JSON. Reference loops are skipped and nesting is capped at
        /// depth 3.
        /// </summary>
        private void LogAsJson(object obj)
        {
            PluginContext.Log.Info(JsonConvert.SerializeObject(
                obj,
                Formatting.Indented,
                new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    MaxDepth = 3
                }));
        }
    }

}

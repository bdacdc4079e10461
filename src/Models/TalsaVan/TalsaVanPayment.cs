/*
 * Builds a fiscal cart for a payment request and produces the payment page for it. A caller stores
 * the order fields and total with SetOrderParams, adds lines with UpdateFiscalCart and can mark a
 * delivery line with CheckDeliveryIncluded. SetDiscounts then scales prices down to the paid
 * total, and CorrectPrecision closes any cent gap left by rounding. All of these read and rewrite
 * the same FiscalCart list and the DeliveryIndex, SingleItemIndex and MoreThanOneItemIndex
 * positions in it. GetDefaultPaymentForm serialises the cart to JSON and either returns a
 * self-submitting HTML form or posts the data to form_url and returns the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Resto.Front.Plugin.TalsaVan.Models.TalsaVan
{
    /// <summary>
    /// State lives in instance fields, so one instance describes one order. Property setters are
    /// private, so outside code changes state only through the methods, though the returned list
    /// and dictionaries can still be edited in place.
    /// </summary>
    internal class TalsaVanPayment
    {
        /// <summary>
        /// Each line is a dictionary with keys name, price, quantity, sum and tax, plus item_type
        /// on lines made by SplitCartItem; numbers are read back with Convert.ToDecimal.
        /// </summary>
        private List<Dictionary<string, object>> _fiscalCart = new List<Dictionary<string, object>>();
        /// <summary>
        /// Set by CheckDeliveryIncluded; -1 means no line counts as delivery, so nothing is skipped
        /// when summing or discounting.
        /// </summary>
        private int _deliveryIndex = -1;
        /// <summary>
        /// When zero or more, CorrectPrecision puts the whole rounding difference on this line's
        /// price; -1 turns that branch off.
        /// </summary>
        private int _singleItemIndex = -1;
        /// <summary>
        /// When zero or more and no single-item index is set, CorrectPrecision splits one unit off
        /// this line and corrects only that unit.
        /// </summary>
        private int _moreThanOneItemIndex = -1;
        private Dictionary<string, string> _orderParams = new Dictionary<string, string>();
        private decimal _orderTotal;
        private List<object> _discounts = new List<object>();
        private decimal _shippingPrice;
        private string _language = "ru"; // Default language
        private bool _useTaxes = false;
        /// <summary>
        /// When true, CorrectPrecision puts the rounding difference on the last cart line before
        /// looking at the item indices.
        /// </summary>
        private bool _useDelivery = false;

        // Property to access the OrderTotal
        public decimal OrderTotal
        {
            get { return _orderTotal; }
            private set { _orderTotal = value; }
        }

        // Property to access the ShippingPrice
        public decimal ShippingPrice
        {
            get { return _shippingPrice; }
            private set { _shippingPrice = value; }
        }

        // Property to access the UseTaxes flag
        public bool UseTaxes
        {
            get { return _useTaxes; }
            private set { _useTaxes = value; }
        }

        // Property to access the UseDelivery flag
        public bool UseDelivery
        {
            get { return _useDelivery; }
            private set { _useDelivery = value; }
        }

        // Property to access the FiscalCart
        public List<Dictionary<string, object>> FiscalCart
        {
            get { return _fiscalCart; }
            private set { _fiscalCart = value; }
        }

        // Property to access the DeliveryIndex
        public int DeliveryIndex
        {
            get { return _deliveryIndex; }
            private set { _deliveryIndex = value; }
        }

        // Property to access the SingleItemIndex
        public int SingleItemIndex
        {
            get { return _singleItemIndex; }
            private set { _singleItemIndex = value; }
        }

        // Property to access the MoreThanOneItemIndex
        public int MoreThanOneItemIndex
        {
            get { return _moreThanOneItemIndex; }
            private set { _moreThanOneItemIndex = value; }
        }

        // Property to access the OrderParams
        public Dictionary<string, string> OrderParams
        {
            get { return _orderParams; }
            private set { _orderParams = value; }
        }

        // Property to access the Discounts
        public List<object> Discounts
        {
            get { return _discounts; }
            private set { _discounts = value; }
        }

        // Property to access the Language
        public string Language
        {
            get { return _language; }
            private set { _language = value; }
        }

        // Method to set order parameters
        public void SetOrderParams(decimal orderTotal = 0, string clientId = "", string orderId = "", string clientEmail = "", string clientPhone = "", string serviceName = "", string formUrl = "", string secretKey = "")
        {
            // OrderTotal is set too, so the form's sum field and the discount maths use the same
            // value; the sum text uses invariant culture, so 1234.5 is written with a dot.
            SetOrderTotal(orderTotal);
            // Replaces the whole dictionary; the phone number is stored under both client_phone
            // and phone, and the order-type request reads it from phone.
            OrderParams = new Dictionary<string, string>
            {
                { "sum", orderTotal.ToString(CultureInfo.InvariantCulture) },
                { "clientid", clientId },
                { "orderid", orderId },
                { "client_email", clientEmail },
                { "client_phone", clientPhone },
                { "phone", clientPhone },
                { "service_name", serviceName },
                { "form_url", formUrl },
                { "secret_key", secretKey }
            };
        }

        // Method to retrieve an order parameter
        public string GetOrderParam(string key)
        {
            // Returns null rather than throwing when the key is absent.
            return OrderParams != null && OrderParams.ContainsKey(key) ? OrderParams[key] : null;
        }

        // Method to update the fiscal cart
        public void UpdateFiscalCart(string ftype, string name = "", decimal price = 0, decimal quantity = 0, decimal sum = 0, string tax = "none")
        {
            // Only for the create type are line breaks followed by a space stripped from the name,
            // so a break plus space between two words joins them.
            if (ftype == "create")
            {
                name = name.Replace("\n ", "").Replace("\r ", "");
            }

            // The sum is built from the already rounded price, so each line's sum is exactly price
            // times quantity; price 10.015 and quantity 3 give 10.02 (halves round to even) and
            // sum 30.06.
            decimal calculatedPrice = Math.Round(price, 2);
            decimal calculatedSum = Math.Round(calculatedPrice * quantity, 2);

            FiscalCart.Add(new Dictionary<string, object>
            {
                { "name", name },
                { "price", calculatedPrice },
                { "quantity", quantity },
                { "sum", calculatedSum },
                { "tax", tax }
            });
        }

        // Method to set discounts
        public void SetDiscounts(bool discountEnabledFlag)
        {
            // Prices are only ever lowered: coef stays 1 unless a smaller ratio is found, and the
            // loop runs only when coef < 1.
            decimal coef = 1;
            bool deliveryIncluded = false;

            if (discountEnabledFlag && OrderTotal > 0)
            {
                // When the total covers shipping, only goods are scaled to the total minus
                // shipping; OrderTotal 900, ShippingPrice 100 and goods summing to 1000 give coef
                // 0.8, so a 250 item becomes 200 and the delivery line is untouched.
                if (OrderTotal >= ShippingPrice)
                {
                    decimal cartSum = GetFiscalCartSum(false);
                    // A zero or empty cart leaves coef at 1, which also avoids a division by zero.
                    if (cartSum > 0)
                    {
                        coef = (OrderTotal - ShippingPrice) / cartSum;
                    }
                }
                else
                {
                    // Below the shipping price the delivery line is scaled along with the goods,
                    // using the sum of every line.
                    decimal cartSum = GetFiscalCartSum(true);
                    if (cartSum > 0)
                    {
                        coef = OrderTotal / cartSum;
                        deliveryIncluded = true;
                    }
                }

                if (coef < 1)
                {
                    for (int i = 0; i < FiscalCart.Count; i++)
                    {
                        if (!deliveryIncluded && i == DeliveryIndex)
                            continue;

                        decimal quantity = Convert.ToDecimal(FiscalCart[i]["quantity"]);
                        if (quantity > 0)
                        {
                            decimal price = Convert.ToDecimal(FiscalCart[i]["price"]);
                            decimal newPrice = price * coef;
                            // Price and sum are rounded to cents separately, so the new sums need
                            // not add up exactly to the target; CorrectPrecision can then absorb
                            // that gap.
                            FiscalCart[i]["price"] = Math.Round(newPrice, 2);
                            decimal newSum = newPrice * quantity;
                            FiscalCart[i]["sum"] = Math.Round(newSum, 2);
                        }
                    }
                }
            }
        }

        // Method to correct precision
        public void CorrectPrecision()
        {
            // Compares the cart including delivery with OrderTotal and moves any gap of half a
            // cent or more onto one line; total 900.00 against a cart of 899.98 gives diffAmount
            // 0.02.
            decimal cartSum = GetFiscalCartSum(true);
            decimal orderTotal = OrderTotal;

            if (orderTotal > 0 && cartSum > 0)
            {
                decimal diffAmount = orderTotal - cartSum;
                if (Math.Abs(diffAmount) >= 0.005m)
                {
                    decimal corrPriceToAdd = Math.Round(diffAmount, 2);
                    if (UseDelivery)
                    {
                        CorrectPriceOfCartItem(corrPriceToAdd, FiscalCart.Count - 1);
                    }
                    else if (SingleItemIndex >= 0)
                    {
                        // Correcting a line whose quantity is above one would shift its sum by the
                        // difference times the quantity, so a single-unit line is preferred.
                        CorrectPriceOfCartItem(corrPriceToAdd, SingleItemIndex);
                    }
                    else if (MoreThanOneItemIndex >= 0)
                    {
                        // One unit is moved into a new last line and only that unit is corrected,
                        // so the cart total shifts by exactly the difference.
                        SplitCartItem(MoreThanOneItemIndex);
                        CorrectPriceOfCartItem(corrPriceToAdd, FiscalCart.Count - 1);
                    }
                    else
                    {
                        // When no line is chosen, every price is rescaled by the ratio and kept to
                        // four decimals so the unit price stays finer while each sum is still
                        // rounded to cents.
                        decimal coef = orderTotal / cartSum;
                        for (int i = 0; i < FiscalCart.Count; i++)
                        {
                            decimal quantity = Convert.ToDecimal(FiscalCart[i]["quantity"]);
                            if (quantity > 0)
                            {
                                decimal price = Convert.ToDecimal(FiscalCart[i]["price"]);
                                decimal newPrice = price * coef;
                                FiscalCart[i]["price"] = Math.Round(newPrice, 4);
                                decimal newSum = newPrice * quantity;
                                FiscalCart[i]["sum"] = Math.Round(newSum, 2);
                            }
                        }
                    }
                }
            }
        }

        // Method to set the order total
        public void SetOrderTotal(decimal value)
        {
            OrderTotal = value;
        }

        // Method to retrieve the order total
        public decimal GetOrderTotal()
        {
            return OrderTotal;
        }

        // Method to set the shipping price
        public void SetShippingPrice(decimal value)
        {
            ShippingPrice = value;
        }


        // Method to retrieve the payment form type
        public string GetPaymentFormType()
        {
            // Throws KeyNotFoundException if SetOrderParams has not run; any form_url containing
            // /order/inline selects the order type, all others create.
            if (OrderParams["form_url"].Contains("/order/inline"))
            {
                return "order";
            }

            return "create";
        }

        // Method to set the use of taxes
        public void SetUseTaxes()
        {
            UseTaxes = true;
        }

        // Method to set the use of delivery
        public void SetUseDelivery()
        {
            UseDelivery = true;
        }

        // Method to set tax rate and return a dictionary
        public Dictionary<string, object> SetTaxes(decimal taxRate, bool zeroValueAsNone = true)
        {
            // Only the tax code is chosen here; tax_sum is returned as 0.
            var tax = new Dictionary<string, object> { { "tax", "none" }, { "tax_sum", 0 } };

            // Halves round to even, so 19.6 and 19.5 map to vat20 but 18.5 maps to vat18.
            decimal tRate = Math.Round(taxRate, 0); // Round to the nearest whole number if VAT percentage is a floating point number
            switch (tRate)
            {
                // A zero rate gives none unless zeroValueAsNone is false; rates not listed also
                // stay none.
                case 0:
                    if (!zeroValueAsNone)
                    {
                        tax["tax"] = "vat0";
                    }
                    break;
                case 5:
                    tax["tax"] = "vat5";
                    break;
                case 7:
                    tax["tax"] = "vat7";
                    break;
                case 10:
                    tax["tax"] = "vat10";
                    break;
                case 18:
                    tax["tax"] = "vat18";
                    break;
                case 20:
                    tax["tax"] = "vat20";
                    break;
            }

            return tax;
        }

        // Method to check if the delivery is included
        public bool CheckDeliveryIncluded(decimal deliveryPrice, string deliveryName)
        {
            // The first line whose name and price match and whose quantity is exactly 1 becomes
            // the delivery line; with no match DeliveryIndex keeps its previous value.
            for (int i = 0; i < FiscalCart.Count; i++)
            {
                var cartItem = FiscalCart[i];
                if (cartItem["name"].ToString() == deliveryName && Convert.ToDecimal(cartItem["price"]) == deliveryPrice && Convert.ToDecimal(cartItem["quantity"]) == 1)
                {
                    DeliveryIndex = i;
                    return true;
                }
            }
            return false;
        }

        // Method to retrieve the fiscal cart sum
        public decimal GetFiscalCartSum(bool deliveryIncluded)
        {
            // Sums price times quantity instead of the stored sum fields, then NormalizeSum cuts
            // the result to two decimals.
            decimal sum = 0;

            for (int i = 0; i < FiscalCart.Count; i++)
            {
                if (!deliveryIncluded && i == DeliveryIndex)
                {
                    continue;
                }
                sum += Convert.ToDecimal(FiscalCart[i]["price"]) * Convert.ToDecimal(FiscalCart[i]["quantity"]);
            }
            return NormalizeSum(sum);
        }

        /// <summary>
        /// Turns any value into text with a dot separator and no spaces and returns it cut, not
        /// rounded, to two decimals; 899.987 gives 899.98, text 12,5 gives 12.5, and text that
        /// fails to parse gives 0.
        /// </summary>
        public decimal NormalizeSum(object sum)
        {
            string parsedSum = sum.ToString();
            parsedSum = WebUtility.HtmlEncode(parsedSum); // Escape HTML entities
            parsedSum = parsedSum.Replace(",", ".").Replace(" ", ""); // Replace comma with dot and remove spaces from sum value

            if (decimal.TryParse(parsedSum, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal decimalSum))
            {
                decimalSum = Math.Round(decimalSum, 7);
                // Cutting the fractional text also moves negative values toward zero, so -1.239
                // gives -1.23.
                var sumArr = decimalSum.ToString(CultureInfo.InvariantCulture).Split('.');
                if (sumArr.Length > 1)
                {
                    var precisionPart = sumArr[1].Length > 2 ? sumArr[1].Substring(0, 2) : sumArr[1];
                    decimalSum = decimal.Parse(sumArr[0] + "." + precisionPart, CultureInfo.InvariantCulture);
                }
                return decimalSum;
            }

            return 0;
        }

        // Method to correct the price of a cart item
        public void CorrectPriceOfCartItem(decimal corrPriceToAdd, int itemPosition)
        {
            // An out-of-range position does nothing, and a correction that would make the price
            // zero or negative is dropped, leaving the cart off the total.
            if (itemPosition >= 0 && itemPosition < FiscalCart.Count)
            {
                decimal itemPrice = Convert.ToDecimal(FiscalCart[itemPosition]["price"]);
                decimal newPrice = itemPrice + corrPriceToAdd;
                if (newPrice > 0)
                {
                    FiscalCart[itemPosition]["price"] = Math.Round(newPrice, 2);
                    decimal quantity = Convert.ToDecimal(FiscalCart[itemPosition]["quantity"]);
                    // The sum uses the unrounded new price times quantity, rounded to cents
                    // afterwards.
                    decimal newSum = Math.Round(newPrice * quantity, 2);
                    FiscalCart[itemPosition]["sum"] = newSum;
                }
            }
        }

        // Method to split a cart item
        public void SplitCartItem(int cartItemPosition)
        {
            // A line with price 50 and quantity 3 becomes quantity 2 and sum 100, and a new line
            // gets quantity 1 and sum 50; a quantity of 1 leaves a zero-quantity line behind.
            if (cartItemPosition >= 0 && cartItemPosition < FiscalCart.Count)
            {
                var cartItem = FiscalCart[cartItemPosition];
                decimal newCartItemQuantity = 1;
                decimal remainingQuantity = Convert.ToDecimal(cartItem["quantity"]) - newCartItemQuantity;
                cartItem["quantity"] = remainingQuantity;
                cartItem["sum"] = Math.Round(Convert.ToDecimal(cartItem["price"]) * remainingQuantity, 2);
                
                // Appended at the end, so callers correct it at FiscalCart.Count - 1; item_type is
                // copied or defaults to goods.
                FiscalCart.Add(new Dictionary<string, object>
                {
                    ["name"] = cartItem["name"],
                    ["price"] = cartItem["price"],
                    ["quantity"] = newCartItemQuantity,
                    ["sum"] = cartItem["price"],
                    ["tax"] = cartItem["tax"],
                    ["item_type"] = cartItem.ContainsKey("item_type") ? cartItem["item_type"] : "goods"
                });
            }
        }

        // Method to retrieve the fiscal cart encoded
        public string GetFiscalCartEncoded()
        {
            // Compact JSON of the cart line dictionaries; this text fills the cart field in both
            // form types.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.None,
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(FiscalCart, settings);
        }

        // Method to retrieve the default payment form
        public string GetDefaultPaymentForm(string paymentFormSign, bool noDelay = false)
        {
            string paymentForm = "";
            // Delay before the browser submits the form; noDelay submits as soon as the page
            // loads.
            int delayMSec = noDelay ? 0 : 2000;

            if (GetPaymentFormType() == "create")
            {
                // Values from OrderParams and the cart JSON are HTML-encoded before going into the
                // attribute values.
                paymentForm = $@"
                    <h3>Сейчас Вы будете перенаправлены на страницу банка.</h3>
                    <form name='pay_form' id='pay_form' action='{WebUtility.HtmlEncode(GetOrderParam("form_url"))}' accept-charset='utf-8' method='post'>
                    <input type='hidden' name='sum' value='{OrderTotal.ToString(CultureInfo.InvariantCulture)}'/>
                    <input type='hidden' name='orderid' value='{WebUtility.HtmlEncode(GetOrderParam("orderid"))}'/>
                    <input type='hidden' name='clientid' value='{WebUtility.HtmlEncode(GetOrderParam("clientid"))}'/>
                    <input type='hidden' name='client_email' value='{WebUtility.HtmlEncode(GetOrderParam("client_email"))}'/>
                    <input type='hidden' name='client_phone' value='{WebUtility.HtmlEncode(GetOrderParam("client_phone"))}'/>
                    <input type='hidden' name='service_name' value='{WebUtility.HtmlEncode(GetOrderParam("service_name"))}'/>
                    <input type='hidden' name='cart' value='{WebUtility.HtmlEncode(GetFiscalCartEncoded())}' />
                    <input type='hidden' name='sign' value='{paymentFormSign}'/>
                    <input type='hidden' name='lang' value='{GetCurrentLang()}'/>
                    <input type='submit' class='btn btn-default' value='Оплатить'/>
                    </form>
                    <script type='text/javascript'>
                    window.addEventListener('load', submitPayForm);
                    function submitPayForm() {{
                        setTimeout(function() {{
                            document.forms['pay_form'].submit();
                        }}, {delayMSec});
                    }}
                    </script>";
            }
            else
            {
                // The order type posts the fields itself as form-urlencoded data and returns the
                // response body as the page.
                var data = new Dictionary<string, string>
                {
                    { "clientid", GetOrderParam("clientid") },
                    { "orderid", GetOrderParam("orderid") },
                    { "sum", OrderTotal.ToString(CultureInfo.InvariantCulture) },
                    { "client_phone", GetOrderParam("phone") },
                    { "phone", GetOrderParam("phone") },
                    { "client_email", GetOrderParam("client_email") },
                    { "cart", GetFiscalCartEncoded() }
                };

                // Each key and value is percent-encoded, so the whole cart JSON travels as one
                // escaped value.
                string urlParams = string.Join("&", data.Select(kvp =>
                    Uri.EscapeDataString(kvp.Key) + "=" + Uri.EscapeDataString(kvp.Value)));

                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        paymentForm = client.UploadString(GetOrderParam("form_url"), "POST", urlParams);
                    }
                }
                catch (WebException e)
                {
                    // A network or HTTP error becomes an HTML message instead of propagating.
                    paymentForm = $"<br/><span class='message'>INTERNAL ERROR: {e.Message}</span>";
                }
            }

            if (string.IsNullOrEmpty(paymentForm))
            {
                paymentForm = "<h3>Произошла ошибка при инциализации платежа</h3>";
            }

            return paymentForm;
        }

        // Method to set the language
        public void SetLang(string lang)
        {
            Language = lang;
        }

        // Method to retrieve the current language
        public string GetCurrentLang()
        {
            return Language;
        }
    }
    //класс для промежуточных расчетов в Си шарп
    public class FiscalCartItem
    {
        /// <summary>
        /// Typed counterpart of the name, price, quantity, sum and tax keys of a FiscalCart line.
        /// </summary>
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal Sum { get; set; }
        public string Tax { get; set; }
    }
}

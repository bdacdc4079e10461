/*
 * Builds the payment QR codes that are printed on bills, and tracks orders paid through an
 * external payment system. The constructor subscribes to host notifications, reads the forced
 * payment type ids from settings and then calls Start. Start checks the QR settings and, on the
 * main terminal, resolves the plugin's payment type and starts the invoice status timer. When a
 * bill prints, BillChequePrinting checks the order's payments and type, creates an invoice (plus
 * an SBP QR code when configured), stores the result as order external data, and returns a
 * BillCheque carrying the QR markup. On the main terminal, OrderClosed drops that stored data for
 * orders closed without the plugin's payment type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using Resto.Front.Plugin.TalsaVan.Models;
using Resto.Front.Plugin.TalsaVan.Models.TalsaVan;

namespace Resto.Front.Plugin.TalsaVan
{
    [PluginLicenseModuleId(21016318)]
    public class TalsaVanPlugin : IFrontPlugin, IDisposable
    {
        #region Properties

        /// <summary>
        /// Shared static API client used for every invoice and QR request from BillChequePrinting.
        /// </summary>
        public static TalsaVanApiClient TalsaVanClient = new TalsaVanApiClient();
        /// <summary>
        /// Set only by Start on the main terminal, from the first active payment type bound to
        /// _paymentProcessor. OrderClosed compares payment types against its Id.
        /// </summary>
        public static IPaymentType TalsaVanPaymentType;
        private PaymentProcessor _paymentProcessor;

        /// <summary>
        /// Read once when the class is loaded. When true, BillChequePrinting lets orders with
        /// payments through and subtracts only forced payment types from the sum. When false, any
        /// non-deleted payment with a positive sum blocks the QR.
        /// </summary>
        public static readonly bool RemovePrepays = Properties.Settings.Default.removePrepays;
        public const string PluginName = "TalsaVan";
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Default QR size. Start overwrites it only when the configured value is in its allowed
        /// list; CreateXElementQR reads it.
        /// </summary>
        private static string _qrSize = "small";
        /// <summary>
        /// Default QR error correction level, replaced by Start in the same way as _qrSize.
        /// </summary>
        private static string _qrCorrection = "medium";
        /// <summary>
        /// Chooses the bill section that receives the QR in AddedQrToBillCheque. Any value other
        /// than the three named sections puts the QR after the footer.
        /// </summary>
        private readonly string _qrLocation = Properties.Settings.Default.qrLocation;
        /// <summary>
        /// Evaluated once at construction. It decides whether the order-closed subscription, the
        /// payment processor, the payment type lookup and the status timer are set up at all.
        /// </summary>
        private readonly bool _isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        /// <summary>
        /// Holds the id of the order OrderClosed is currently handling, so repeated notifications
        /// for that same order are ignored while it waits and reloads.
        /// </summary>
        private Guid _processingClosedOrderId = Guid.Empty;
        #endregion
        #region Public properties
        /// <summary>
        /// Orders listed here get no QR from BillChequePrinting. CafeSessionClosing clears it; this
        /// class itself never adds to it.
        /// </summary>
        public static List<Guid> StornedOrders = new List<Guid>();
        /// <summary>
        /// Filled by the constructor from settings. Only checked when RemovePrepays is true, to
        /// pick which payments are subtracted from the invoice sum.
        /// </summary>
        public static List<Guid> ForcedPaymentTypesIds = new List<Guid>();
        #endregion

        #region Constructors
        public TalsaVanPlugin()
        {
            try
            {
                // Process-wide handlers that log and tag exceptions. Dispose removes them again.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                // Every subscription goes into _subscriptions so Dispose can release it.
                _subscriptions.Add(
                    PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting)
                );
                _subscriptions.Add(
                    PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing)
                );

                // Order-close handling and payment system registration happen only on the main
                // terminal. Other terminals only print QR codes.
                if (_isMainTerminal)
                {
                    //Действия с главного модуля

                    _subscriptions.Add(
                        PluginContext.Notifications.OrderChanged
                            .Where(e => e.Entity.Status == OrderStatus.Closed || e.Entity.Status == OrderStatus.Deleted) 
                            .Select(x => x.Entity)
                            .Subscribe(OrderClosed)
                    );
                    // The processor must exist before Start runs, because Start looks up active
                    // payment types by it and uses its PaymentSystemName in messages.
                    _paymentProcessor = new PaymentProcessor();
                    _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_paymentProcessor, false));
                }

                // Writes the id and name of every payment type to the log, which helps when
                // filling in the forced ids setting.
                var paymentTypes = PluginContext.Operations.GetPaymentTypes();
                string paymentTypesList = String.Join("\n", paymentTypes.Select(x => $"{x.Id} - {x.Name}"));
                PluginContext.Log.Info("======= PaymentTypes =======\n" + paymentTypesList);

                // Each configured id is checked on its own. A bad or unknown id shows an error and
                // is skipped, and the remaining ids are still processed.
                foreach (var paymentTypeIdString in Properties.Settings.Default.forcedPaymentsTypesIds)
                {
                    try
                    {
                        var paymentTypeId = Guid.Parse(paymentTypeIdString);
                        // An empty guid is skipped without a message.
                        if (paymentTypeId == Guid.Empty) continue;

                        var paymentType = paymentTypes.FirstOrDefault(x => x.Id == paymentTypeId);
                        if (paymentType == null) throw new Exception("Не удалось найти активный тип оплаты.");

                        PluginContext.Log.Info($"Added payment type({paymentType.Id} [{paymentType.Name}]) to forced payment types");
                        ForcedPaymentTypesIds.Add(paymentTypeId);
                    }
                    catch(Exception ex)
                    {
                        PluginContext.Operations.AddErrorMessage("Ошибка при попытке проверить тип оплаты по Id(" + paymentTypeIdString + ").\n" + ex.Message, PluginName);
                        PluginContext.Log.Error($"{ex}");
                    }
                }

                // Start runs last, after the processor and forced ids are ready. Any exception is
                // caught below, so the constructor never throws.
                Start();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
        }
        #endregion

        #region Methods
        // бывали случаи что после обработки заказа через пин
        // (или возможно если печать была после того, как операция завершилась)
        // QR код печатается после того, как заказ обработан
        // но не было возможности воспроизвести так что информации мало..
        // UPDATE: нашел что очищать stornedOrders нужно после попытки печати накладных по закрытию смены
        private void CafeSessionClosing((IReceiptPrinter, IViewManager) tuple)
        {
            StornedOrders.Clear();
        }
        /// <summary>
        /// Returns the bill additions for the order, or null to add nothing. Every refusal,
        /// validation failure and exception ends in null, so a bill still prints without a QR.
        /// </summary>
        private BillCheque BillChequePrinting(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);

                // часто попадались случаи, когда сторнированный заказ по какой-то причине сгенерировал еще одну накладную с QR,
                // по которому нельзя отследить информацию о заказе, данный код это исправляет
                if (StornedOrders.Contains(orderId))
                {
                    PluginContext.Operations.AddWarningMessage($"Невозможно сгенерировать QR для сторнированного заказа", PluginName);
                    PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Order was storned earlier");
                    return null;
                }
                // Deleted payments are ignored. Any other payment can stop QR generation.
                foreach (var payment in order.Payments.Where(x => x.Status != PaymentStatus.Deleted))
                {
                    if (!RemovePrepays && payment.Sum > 0)
                    {
                        PluginContext.Operations.AddWarningMessage($"В заказе #{order.Number} присутсвуют платежи\nQR-код на оплату не будет сгенерирован", PluginName);
                        PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Order has payments and is configured without the ability to delete them");
                        return null;
                    }
                    // Blocks the QR when a payment is processed or fiscalized externally, is a
                    // prepay, or already has status Processed. This applies even when
                    // RemovePrepays is true.
                    if (!(!payment.IsProcessedExternally && !payment.IsFiscalizedExternally && !payment.IsPrepay) ||
                        payment.Status == PaymentStatus.Processed)
                    {
                        PluginContext.Operations.AddWarningMessage($"В заказе #{order.Number} присутсвуют проведенные платежи\nQR-код на оплату не будет сгенерирован", PluginName);
                        PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Because order has payment \"{payment.Type.Name}\" processed externaly({payment.IsProcessedExternally}), fiscalized extarnaly({payment.IsFiscalizedExternally}), is prepay({payment.IsPrepay})");
                        return null;
                    }
                }

                // Must come before the service type test below, which dereferences OrderType.
                if (order.OrderType == null)
                {
                    PluginContext.Operations.AddWarningMessage($"Укажите тип для заказа {order.Number}", PluginName);
                    PluginContext.Log.Warn($"Specify the type for order {order.Number}");
                    return null;
                }

                // Banquet orders are only logged and follow the same path as other orders.
                if (order.IsBanquetOrder)
                {
                    PluginContext.Log.Info($"Order {order.Id} is IsBanquetOrder");
                }

                // Handles every order type when handleAllOrdersTypes is set, otherwise only
                // take-out and delivery orders.
                if ((Properties.Settings.Default.handleAllOrdersTypes || order.OrderType.OrderServiceType == OrderServiceTypes.TakeOut) ||
                    order.OrderType.OrderServiceType == OrderServiceTypes.DeliveryOrder)
                {
                    try
                    {
                        PluginContext.Log.Info(
                            $"Order {order.Number} ({order.Id}) in status {order.Status}. Type {order.OrderType.Name} ({order.OrderType.OrderServiceType})");
                        if (order.Payments == null || order.Payments.Count == 0)
                        {
                            PluginContext.Log.Info("No payment types in order");
                        }
                        else
                        {
                            PluginContext.Log.Info("Payment types in order\n" + string.Join("\n", order.Payments.Select(x =>
                                $"{x.Type.Id} [{x.Type.Name}] - {x.Sum}")));
                        }

                        // Loads any record stored for this order by an earlier print, or null on
                        // the first print.
                        var orderToCheck = OrderExternalDataHelper.GetOrderToCheck(order.Id);
                        // For example, ResultSum 1000 with RemovePrepays true and a 200 payment of
                        // a forced type gives 800. When RemovePrepays is false, all payments of
                        // the order are subtracted.
                        var orderSum = order.ResultSum - (RemovePrepays
                            ? order.Payments.Where(x => ForcedPaymentTypesIds.Contains(x.Type.Id)).Sum(x => x.Sum)
                            : order.Payments.Sum(x => x.Sum));
                        var qrString = string.Empty;
                        string qrLink = "";
                        long pkPaymentId = 0;
                        long pkInvoiceId = 0;
                        string invoiceUrl = "";
                        // A new invoice is requested on every bill print, with a time one hour
                        // ahead. A missing invoice_id makes the long cast throw, which the inner
                        // catch logs, and the method returns null.
                        JObject result = TalsaVanClient.CreateInvoice(order, orderSum, DateTime.Now.AddHours(1));
                        pkInvoiceId = (long)result["invoice_id"];
                        invoiceUrl = result["invoice_url"]?.ToString();
                        // A QR code is requested only when psType starts with "sbp" in any letter
                        // case. Otherwise the payment and QR fields stay 0 or empty and the
                        // invoice URL is used as the QR data later.
                        if (Properties.Settings.Default.psType?.StartsWith("sbp", StringComparison.OrdinalIgnoreCase) ?? false)
                        {
                            var additionalOptions = new Dictionary<string, object>
                            {
                                { "pstype", Properties.Settings.Default.psType }, // запрос QR-кода возможен только СБП
                                { "returnFormat", "json" }
                            };
                            JObject response = TalsaVanClient.CreateQrCode(invoiceUrl, additionalOptions);

                            pkPaymentId = (long)response["payment_id"];

                            qrString = response["qr_code"]?.ToString();
                            qrLink = response["qr_link"]?.ToString();
                        }


                        // The first print creates the record. Later prints update it, so the
                        // record always holds the latest invoice and QR.
                        if (orderToCheck == null)
                            orderToCheck = new OrderToCheck(order.Id, order.Number, orderSum, pkPaymentId, qrString, qrLink, pkInvoiceId, invoiceUrl);
                        else
                        {
                            // When the sum changed since the last print, the stored invoice number
                            // gets a prefix that grows by one each time.
                            if (orderToCheck.OrderResultSum != orderSum)
                            {
                                PluginContext.Log.Info($"For order {orderToCheck.OrderNumber}(order sum:{orderToCheck.OrderResultSum}) order sum is changed to {orderSum}, change invoice number({orderToCheck.InvoiceNumber}).");
                                orderToCheck.OrderResultSum = orderSum;

                                // For example, 12345 does not start with "55", so it becomes
                                // 550012345. On the next change "5500" becomes 5501 and the rest
                                // is kept, giving 550112345.
                                var invoiceNumberPrefix = "5500";
                                string invoiceNumber = orderToCheck.InvoiceNumber.ToString();
                                if (invoiceNumber.Substring(0, 2) == "55")
                                {
                                    invoiceNumberPrefix = (Int32.Parse(invoiceNumber.Substring(0, 4)) + 1).ToString();
                                    invoiceNumber = invoiceNumber.Substring(4);
                                }
                                orderToCheck.InvoiceNumber = Int64.Parse(invoiceNumberPrefix + invoiceNumber);
                                PluginContext.Log.Info($"For order {orderToCheck.OrderNumber} changed invoice number to {orderToCheck.InvoiceNumber}.");
                            }
                            // These fields are replaced on every print even when the sum is
                            // unchanged, because a new invoice was created above.
                            orderToCheck.OrderId = order.Id;
                            orderToCheck.PaymentNumber = pkPaymentId;
                            orderToCheck.QrCode = qrString;
                            orderToCheck.QrLink = qrLink;
                            orderToCheck.PkInvoiceId = pkInvoiceId;
                            orderToCheck.PkInvoiceLink = invoiceUrl;
                        }
                        // The record is saved before the cheque is built, so it is stored even if
                        // building the QR markup then fails.
                        OrderExternalDataHelper.TryAddOrUpdate(order, orderToCheck);
                        return AddedQrToBillCheque(orderToCheck);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error($"{ex}");
                    }
                }
                else
                {
                    // Orders whose type is not handled are only logged, and the method falls
                    // through to return null.
                    PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Status \"{order.Status}\", type \"{order.OrderType.Name}\" ({order.OrderType.OrderServiceType})");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
            return null;
        }

        /// <summary>
        /// Builds a BillCheque with the QR in the configured section. When the QR data is empty it
        /// returns a BillCheque with no sections set. On an exception it shows an error to the user
        /// and returns null.
        /// </summary>
        private BillCheque AddedQrToBillCheque(OrderToCheck orderToCheck)
        {
            BillCheque billCheque = new BillCheque();

            try
            {
                PluginContext.Log.Info(
                    $"Try generate QR for order {orderToCheck.OrderNumber}({orderToCheck.InvoiceNumber}) for the sum {orderToCheck.OrderResultSum}");
                // Uses the same sbp test as BillChequePrinting: the SBP QR link for SBP, otherwise
                // the invoice page link.
                var qrData = Properties.Settings.Default.psType?.StartsWith("sbp", StringComparison.OrdinalIgnoreCase) ?? false
                    ? orderToCheck.QrLink
                    : orderToCheck.PkInvoiceLink;
                PluginContext.Log.Info("Formating QR completed. Try check...");

                if (!String.IsNullOrEmpty(qrData))
                {
                    PluginContext.Log.Info(qrData ?? "");
                    PluginContext.Log.Info("Generate QR completed. Try print...");
                    // Only one section is filled. For example, "AfterHeader" sets AfterHeader,
                    // while an unknown or empty value goes to AfterFooter.
                    switch (_qrLocation)
                    {
                        case "BeforeHeader":
                            billCheque.BeforeHeader = CreateXElementQR(qrData);
                            break;
                        case "AfterHeader":
                            billCheque.AfterHeader = CreateXElementQR(qrData);
                            break;
                        case "BeforeFooter":
                            billCheque.BeforeFooter = CreateXElementQR(qrData);
                            break;
                        default:
                            billCheque.AfterFooter = CreateXElementQR(qrData);
                            break;
                    }

                    PluginContext.Log.Info(
                        $"QR for order #{orderToCheck.OrderNumber} ({orderToCheck.InvoiceNumber}) for the sum {orderToCheck.OrderResultSum} printed.");
                }
                else
                {
                    PluginContext.Log.Warn($"QR for order #{orderToCheck.OrderNumber} ({orderToCheck.InvoiceNumber}) for the sum {orderToCheck.OrderResultSum} NOT printed. QR is empty.");
                }
            }
            catch (Exception ex)
            {
                string addError = $"Повторите печать накладной.";
                // Checks the messages of the exception and of its inner exception for this text
                // and shows the specific storned-order message instead of asking to reprint.
                if (ex.Message.Contains("Try get QR for storned order") || (ex.InnerException != null && ex.InnerException.Message.Contains("Try get QR for storned order")))
                    addError = "Невозможно сгенерировать QR для сторнированного заказа.";

                PluginContext.Operations.AddErrorMessage($"Не удалось сгенерировать QR для заказа '{orderToCheck.OrderNumber}' на сумму {orderToCheck.OrderResultSum}.\n{addError}", PluginName);
                PluginContext.Log.Error($"Exception in generating QR:\n" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                return null;
            }

            return billCheque;
        }

        /// <summary>
        /// Returns markup with a doc root holding one centered block: the configured caption in f1,
        /// then a qrcode element with the current _qrSize and _qrCorrection attributes and the data
        /// as its text.
        /// </summary>
        public static XElement CreateXElementQR(string qrData)
        {
            XElement doc = new XElement("doc");
            XElement middle = new XElement("center",
                new XElement("f1", Properties.Settings.Default.qrCaption),
                new XElement("qrcode", new XAttribute("size", _qrSize), new XAttribute("correction", _qrCorrection), qrData)
            );

            doc.Add(middle);
            return doc;
        }

        /// <summary>
        /// Layout variant with the caption and the QR in separate centered blocks, each followed by
        /// an np element. The same np object is added twice; LINQ to XML clones an element that
        /// already has a parent, so both copies appear.
        /// </summary>
        public static XElement CreateXElementQR_OLD(string qrData)
        {
            XElement doc = new XElement("doc");
            XElement np = new XElement("np");

            doc.Add(new XElement("center", new XElement("f1", Properties.Settings.Default.qrCaption)));
            doc.Add(np);
            doc.Add(new XElement("center",
                new XElement("qrcode", new XAttribute("size", _qrSize), new XAttribute("correction", _qrCorrection), qrData)
            ));
            doc.Add(np);

            return doc;
        }

        /// <summary>
        /// Runs on the main terminal for orders that become Closed or Deleted. It removes the
        /// stored QR record unless the order was paid with the plugin's own payment type.
        /// </summary>
        private void OrderClosed(IOrder order)
        {
            order = PluginContext.Operations.TryGetOrderById(order.Id);
            // The order is fetched again by id. A missing order, or the order already being
            // handled, ends the call.
            if (order == null || _processingClosedOrderId == order.Id) return;

            _processingClosedOrderId = order.Id;

            try
            {
                // Blocks this notification handler for five seconds, then reloads the order so its
                // latest payments are checked.
                Thread.Sleep(5000);
                order = PluginContext.Operations.GetOrderById(order.Id);
                PluginContext.Log.Info($"Order {order.Number} ('{order.Id}') was closed");

                // This assumes TalsaVanPaymentType is set. Start assigns it on the main terminal.
                if (order.Payments.Any(x => x.Type.Id == TalsaVanPaymentType.Id && x.Sum > 0)) 
                    return;

                // Stored data exists only for orders that had a QR generated. Otherwise there is
                // nothing to delete.
                var jsonStr = PluginContext.Operations.TryGetOrderExternalDataByKey(order, PluginName);
                if (!string.IsNullOrEmpty(jsonStr))
                {
                    PluginContext.Log.Info("Order closed not through talsavan");
                    OrderExternalDataHelper.DeleteOrderInfo(order.Id);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
            // Reached after the try block completes or its catch runs, so that later notifications
            // for this order are handled again.
            _processingClosedOrderId = Guid.Empty;
        }

        /// <summary>
        /// Logs the open orders, applies the QR size and correction settings and, on the main
        /// terminal, binds the payment type and starts the invoice status timer. Any failure that
        /// escapes shows an error and shuts the plugin down.
        /// </summary>
        private void Start()
        {
            try
            {
                PluginContext.Log.Info($"======= Is {(_isMainTerminal ? "" : "NOT ")}Main Terminal =======");
                // отладочная информация
                var openOrders = PluginContext.Operations.GetOrders(false, false);
                var openOrdersList = $"Open orders:";
                int i = 0;
                // Each order is formatted in its own try block, so one failing order does not hide
                // the others in the log.
                if (openOrders != null && openOrders.Count() > 0)
                {
                    foreach (var order in openOrders)
                    {
                        try
                        {
                            ++i;
                            string orderKind = order is IDeliveryOrder ? "Delivery order " : "Table order ";
                            var deliveryNumber = order is IDeliveryOrder ? "(" + (order as IDeliveryOrder).DeliveryId.ToString() + ")" : "";

                            openOrdersList += $"\n{i}.{orderKind}" +
                                              $"#{order?.Number} ({order?.Id})" +
                                              $"{deliveryNumber} - status \"{order?.Status}\", type \"{order?.OrderType?.Name}\" ({order?.OrderType?.OrderServiceType})";
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error($"{ex}");
                        }
                    }
                    PluginContext.Log.Info(openOrdersList);
                }
                else
                {
                    PluginContext.Log.Info($"Cannot find open orders.");
                }

                PluginContext.Log.Info($"Setting QR size and correction...");
                try
                {
                    // The setting is trimmed and lowercased before matching, so " Large " becomes
                    // "large". A value not in the list, or a null setting that throws here, keeps
                    // the default.
                    var qrSizeString = new List<string>() { "tiny", "small", "normal", "large", "extralarge" }.FirstOrDefault(x => x == Properties.Settings.Default.qrSize.Trim().ToLower());
                    if (string.IsNullOrEmpty(qrSizeString))
                    {
                        PluginContext.Log.Info($"Set to default, size can be one of the following: \"tiny\", \"small\", \"normal\", \"large\", \"extra large\".");
                    }
                    else
                    {
                        _qrSize = qrSizeString;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"{ex}");
                }

                try
                {
                    // Case-insensitive match, so "HIGH" is stored as "high". Anything not in the
                    // list keeps the default.
                    var qrCorrectionString = new List<string>() { "low", "medium", "high", "ultra" }.FirstOrDefault(x => x.Equals(Properties.Settings.Default.qrCorrection.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrEmpty(qrCorrectionString))
                    {
                        PluginContext.Log.Info($"Set to default, correction can be one of the following: \"low\", \"medium\", \"high\", \"ultra\".");
                    }
                    else
                    {
                        _qrCorrection = qrCorrectionString;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"{ex}");
                }
                PluginContext.Log.Info($"qrSize = " + _qrSize + "  |  qrCorrection = " + _qrCorrection);

                if (_isMainTerminal)
                {
                    try
                    {
                        // The first active payment type tied to the registered processor becomes
                        // the plugin's payment type. If none is set up, the plugin shuts down with
                        // a configuration message.
                        TalsaVanPaymentType = PluginContext.Operations.GetActivePaymentTypes(_paymentProcessor).FirstOrDefault();
                        if (TalsaVanPaymentType == null)
                        {
                            PluginContext.Log.Error("It is necessary to set up an external payment type with the type \"" + _paymentProcessor.PaymentSystemName + "\"");
                            PluginContext.Operations.AddErrorMessage("Необходимо настроить внешний тип оплаты с типом \"" + _paymentProcessor.PaymentSystemName + "\". Плагин остановлен..", PluginName);
                            PluginContext.Shutdown("Plugin is not configured.");
                        }
                    }
                    catch (Exception)
                    {
                        PluginContext.Log.Error("Cannot find payment type with type \"" + _paymentProcessor.PaymentSystemName + "\"");
                        PluginContext.Operations.AddErrorMessage("Не найден внешний тип оплаты с типом \"" + _paymentProcessor.PaymentSystemName + "\". Плагин остановлен..", PluginName);
                        PluginContext.Shutdown("Plugin is not configured.");
                    }
                    // If the lookup threw, TalsaVanPaymentType may still be null here. The outer
                    // catch then handles the failure.
                    PluginContext.Log.Info("Used payment type: \"" + TalsaVanPaymentType.Name + "\"");

                    // Only the main terminal polls invoice status.
                    CheckInvoicesStatusTimer.StartTimer();
                }

                PluginContext.Operations.AddNotificationMessage($"TalsaVan плагин запущен!", PluginName);
            }
            catch (Exception ex)
            {
                // Shows the inner exception's message when there is one, because it is usually the
                // more specific one.
                PluginContext.Operations.AddErrorMessage($"TalsaVan - не удалось запустить плагин!\n" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message), PluginName);
                PluginContext.Log.Error($"{ex}");
                PluginContext.Shutdown();
            }
        }

        #endregion

        #region Handlers
        /// <summary>
        /// Logs the unobserved task exception, then adds restaurant and terminal group details to
        /// its Data. The details are added after the log call, so only later readers of the
        /// exception object see them.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            var ex = e.Exception;
            PluginContext.Log.Error("Unobserved exception in task scheduler", ex);

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var terminalGroup = PluginContext.Operations.GetHostTerminalsGroup();

            ex.Data.Add("CompanyName", restaurant.CompanyName);
            ex.Data.Add("TerminalsGroupName", terminalGroup.Name);
            ex.Data.Add("TerminalsGroupID", terminalGroup.Id);
            ex.Data.Add("ExceptionType", nameof(TaskScheduler_UnobservedTaskException));
        }

        /// <summary>
        /// Does the same as the task handler, for exceptions that nothing in the app domain caught.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = (Exception)e.ExceptionObject;
            PluginContext.Log.Error("Unhandled exception in app domain", ex);

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var terminalGroup = PluginContext.Operations.GetHostTerminalsGroup();

            ex.Data.Add("CompanyName", restaurant.CompanyName);
            ex.Data.Add("TerminalsGroupName", terminalGroup.Name);
            ex.Data.Add("TerminalsGroupID", terminalGroup.Id);
            ex.Data.Add("ExceptionType", nameof(CurrentDomain_UnhandledException));
        }
        #endregion

        /// <summary>
        /// Removes both global handlers and releases every host subscription made in the
        /// constructor, including the payment system registration on the main terminal.
        /// </summary>
        public void Dispose()
        {
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            foreach (var subscription in _subscriptions) subscription.Dispose();
        }
    }
}

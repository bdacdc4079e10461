/*
 * Polls a payment service on a timer for the status of invoices stored against orders, and applies
 * each result to the order through the front API. Each tick loads the stored invoice records from
 * OrderExternalDataHelper and asks TalsaVanPlugin.TalsaVanClient for the status of all of them in
 * one call. For each returned invoice it then either waits, drops the record, or records the
 * payment on the order. A recorded payment is followed by paying the order, marking a courier
 * delivery as delivered, or closing it through TransportApiClient. Static state (the _isWorking
 * flag, credentials, timer, transport client) is shared by all ticks, and StartTimer must run
 * before any polling happens.
 */
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using Resto.Front.Plugin.TalsaVan.Models.TalsaVan.DTOs;
using Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs;
using Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Requests;
using Resto.Front.Plugin.TalsaVan.Models.Transport.DTOs.Responses;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Editors;
using Resto.Front.Plugin.TalsaVan.Properties;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Plugin.TalsaVan.Models
{
    public class CheckInvoicesStatusTimer
    {
        /// <summary>
        /// Set at the start of a tick and cleared in the finally block, so a tick that fires while
        /// another is still running returns at once; it is a plain check-then-set on a static
        /// field.
        /// </summary>
        public static bool _isWorking = false;
        /// <summary>
        /// Obtained once, when the type is initialized, from the PIN in settings; every payment,
        /// pay and edit-session call below uses these credentials, so that user's personal shift
        /// must be open.
        /// </summary>
        private static ICredentials _credentials = PluginContext.Operations.AuthenticateByPin(Resto.Front.Plugin.TalsaVan.Properties.Settings.Default.iikoUserPin);
        /// <summary>
        /// Created only when closeDeliveryOrder is on; every use below sits behind the same
        /// setting, so it is never touched while null.
        /// </summary>
        private static TransportApiClient _transportApiClient;
        /// <summary>
        /// Held in a static field so the running timer stays referenced after StartTimer returns.
        /// </summary>
        private static System.Timers.Timer _timer;

        /// <summary>
        /// Reads the settings at call time; closeDeliveryOrder is also checked on every tick, but
        /// the transport client is created only here.
        /// </summary>
        public static void StartTimer()
        {
            if (Resto.Front.Plugin.TalsaVan.Properties.Settings.Default.closeDeliveryOrder)
            {
                _transportApiClient = new TransportApiClient();
            }

            // The setting is in seconds; for example, 30 gives a 30000 ms interval. AutoReset
            // makes the check repeat; a tick that starts while another still runs is skipped.
            _timer = new System.Timers.Timer(Resto.Front.Plugin.TalsaVan.Properties.Settings.Default.requestsTimeOut * 1000);
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            // Enabling starts the countdown, so the first check runs one full interval after
            // start, not immediately.
            _timer.Enabled = true;

            PluginContext.Log.Info("!!!! ------ Check transactions timer started ------ !!!!");
        }

        /// <summary>
        /// Raised by System.Timers.Timer on a thread-pool thread; whatever escapes the per-invoice
        /// handling is logged by the outer catch, and the flag is always cleared.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            if (_isWorking) { return; }
            _isWorking = true;
            try
            {
                // Stored records of invoices still awaiting a result; each carries the invoice id,
                // order id and number, invoice number and payment number used below.
                var invoicesToCheck = OrderExternalDataHelper.GetOrdersToCheckList();

                // Nothing to check: the tick ends here, with the finally block still clearing
                // _isWorking.
                if (invoicesToCheck == null || invoicesToCheck.Count() < 1) { return; }

                PluginContext.Log.Info("Trying to check invoces...");

                // One request for all stored invoice ids; the loop walks the returned invoices, so
                // a stored invoice missing from the reply is left for a later tick.
                var invoices = TalsaVanPlugin.TalsaVanClient.GetInvoicesStatus(invoicesToCheck.Select(x => x.PkInvoiceId).ToList());
                
                foreach (var invoice in invoices)
                {
                    // Kept per invoice so the catch handlers and later steps can name the order
                    // after `order` is reloaded; they stay empty and zero if a failure happens
                    // before the order is found.
                    var orderId = Guid.Empty;
                    long orderNumber = 0;
                    var errorMessage = "";

                    // Repeats this invoice only while errorMessage holds the edit-session "already
                    // in use" text, pausing 3 s before each attempt after the first. A `continue`
                    // in the body jumps straight to that condition; as errorMessage was reset at
                    // the top of the attempt, the loop then ends and the next invoice is taken.
                    var i = 0;
                    do
                    {
                        if (i != 0)
                        {
                            Thread.Sleep(3000);
                        }
                        i++;
                        try
                        {
                            // Cleared first, so only a failure in this attempt can request another
                            // one.
                            errorMessage = "";

                            // Matches the returned invoice to its stored record; First throws if
                            // the reply carries an id that was not asked for, and the general
                            // catch below turns that into a message for the cashier.
                            var orderToCheck = invoicesToCheck.First(x => x.PkInvoiceId == invoice.InvoiceId);

                            PluginContext.Log.Info($"Received status - {invoice.State}: invoice {invoice.InvoiceId}, order {invoice.OrderId}, payment {invoice.PaymentId}.");

                            var order = PluginContext.Operations.TryGetOrderById(orderToCheck.OrderId);
                            if (order == null)
                            {
                                PluginContext.Log.Info($"There is no order with number {orderToCheck.OrderNumber} ({orderToCheck.OrderId}).");
                                // Leaves the retry loop for this invoice; the record is kept, so
                                // the invoice is asked about again on the next tick.
                                break;
                            }

                            orderId = order.Id;
                            orderNumber = order.Number;

                            // Waiting states keep the record and move on; paid-like states,
                            // "stuck" included, go on to payment handling below; cancelled, refund
                            // and any unknown state drop the record.
                            switch (invoice.State)
                            {
                                case "created":
                                case "pending":
                                case "sent":
                                    continue;
                                // `break` here leaves only the switch, so these states continue to
                                // the payment steps after it.
                                case "paid":
                                case "obtained":
                                case "success":
                                case "stuck":
                                    break;
                                case "failed":
                                case "canceled":
                                case "expired":
                                    PluginContext.Log.Error($"Invoice for order #{orderToCheck.OrderNumber} (id: {orderToCheck.OrderId}) has been cancelled in TalsaVan.");
                                    PluginContext.Log.Info($"Deleting order #{orderToCheck.OrderNumber} external data.");

                                    // Alerts the cashier to cancel the payment and make a new QR
                                    // code only when the first six characters of the invoice
                                    // number include today's date in ddMMyy form; records of older
                                    // invoices are removed silently.
                                    if(orderToCheck.InvoiceNumber.ToString().Substring(0, 6).Contains(DateTime.Now.ToString("ddMMyy")))
                                    {
                                        PluginContext.Operations.AddErrorMessage($"Счет на оплату заказа {orderToCheck.OrderNumber} был отменен в TalsaVan. Отмените оплату и сформируйте QR-код заново.", "TalsaVan");
                                    }
                                  
                                    OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                    continue;
                                case "refunding":
                                case "refunded":
                                case "partially_refunded":
                                default:
                                    PluginContext.Log.Error($"Invoice for order #{orderToCheck.OrderNumber} (id: {orderToCheck.OrderId}) was not found in TalsaVan.");
                                    PluginContext.Log.Info($"Deleting order #{orderToCheck.OrderNumber} external data.");

                                    // Same today-only check as for the cancelled states.
                                    if (orderToCheck.InvoiceNumber.ToString().Substring(0, 6).Contains(DateTime.Now.ToString("ddMMyy")))
                                    {
                                        PluginContext.Operations.AddErrorMessage($"Счет на оплату заказа {orderToCheck.OrderNumber} не найден в TalsaVan. Отмените оплату и сформируйте QR-код заново.", "TalsaVan");
                                    }

                                    OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                    continue;
                            }

                            // PaymentId is nullable and the lifted comparison is false for null,
                            // so a missing or zero id never overwrites the stored payment number.
                            if (invoice.PaymentId > 0 && orderToCheck.PaymentNumber != invoice.PaymentId)
                            {
                                orderToCheck.PaymentNumber = invoice.PaymentId.GetValueOrDefault();
                                orderToCheck.OrderId = order.Id;
                                // Saves the updated record against the order so later ticks see
                                // the new payment number.
                                OrderExternalDataHelper.TryAddOrUpdate(order, orderToCheck);
                            }

                            // A deleted or closed order takes no more payments, so only its record
                            // is removed.
                            if (order.Status == OrderStatus.Deleted)
                            {
                                PluginContext.Log.Info("The order was previously deleted. Deleting order external data.");
                                OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                continue;
                            }
                            else if (order.Status == OrderStatus.Closed)
                            {
                                PluginContext.Log.Info("The order was previously closed. Deleting order external data.");
                                OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                continue;
                            }

                            var orderSumToSaveInMoney = invoice.Amount;

                            // Payments whose type is in ForcedPaymentTypesIds are left out of both
                            // the removal and the lookup below; the list is null when the order
                            // has no payments collection.
                            var orderPaymentsWithoutForcedPaymentTypes = order.Payments?
                                .Where(x => 
                                    !TalsaVanPlugin.ForcedPaymentTypesIds.Contains(x.Type.Id))
                                .ToList();

                            // With RemovePrepays on, every non-forced payment is removed and one
                            // TalsaVan payment for the invoice amount replaces them.
                            if (orderPaymentsWithoutForcedPaymentTypes != null && orderPaymentsWithoutForcedPaymentTypes.Count > 0 && TalsaVanPlugin.RemovePrepays)
                            {
                                PluginContext.Log.Info($"Deleting order payments ({orderPaymentsWithoutForcedPaymentTypes.Count})");
                                foreach (var payment in orderPaymentsWithoutForcedPaymentTypes)
                                {
                                    
                                    try
                                    {
                                        // Picks the removal call by payment kind: an external
                                        // payment not yet processed or fiscalized externally
                                        // first, then a preliminary payment (which needs the
                                        // delivery order), then any other payment.
                                        if (payment.IsExternal && !payment.IsProcessedExternally && !payment.IsFiscalizedExternally)
                                        {
                                            PluginContext.Operations.DeleteExternalPaymentItem(payment, order, _credentials);
                                        }
                                        else if (payment.IsPreliminary)
                                        {
                                            PluginContext.Operations.DeletePreliminaryPaymentItem(payment, order as IDeliveryOrder, _credentials);
                                        }
                                        else
                                        {
                                            PluginContext.Operations.DeletePaymentItem(payment, order, _credentials);
                                        }

                                        // Reloaded after each removal so the next call works on
                                        // the current version of the order.
                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                        PluginContext.Log.Info($"Deleted payment {payment.Sum} ({payment.Type.Name})");
                                    }
                                    catch (Exception ex1)
                                    {
                                        // The lock message is rethrown as a plain Exception so it
                                        // leaves this loop and reaches the general catch, which
                                        // sets errorMessage and retries the whole invoice. Other
                                        // failures are logged, the cashier is told the order holds
                                        // a processed payment, and the next payment is tried.
                                        if (ex1.Message.Contains("One or more objects used in edit session are already in use"))
                                        {
                                            throw new Exception(ex1.Message);
                                        }
                                        PluginContext.Log.Error($"Can not delete payment {payment.Sum} ({payment.Type.Name})\n{ex1}");
                                        PluginContext.Operations.AddErrorMessage($"В заказе №{order.Number} содержится проведенная оплата", "TalsaVan");
                                    }
                                }
                                // Delivery orders get a preliminary payment, others a regular
                                // payment item, each for the full invoice amount.
                                if (order is IDeliveryOrder)
                                {
                                    PluginContext.Operations.AddPreliminaryPaymentItem(orderSumToSaveInMoney, null, TalsaVanPlugin.TalsaVanPaymentType,
                              order as IDeliveryOrder, _credentials);
                                }
                                else
                                {
                                    PluginContext.Operations.AddPaymentItem(orderSumToSaveInMoney, null, TalsaVanPlugin.TalsaVanPaymentType, order, _credentials);
                                }
                                PluginContext.Log.Info($"Payment added {orderSumToSaveInMoney} ({TalsaVanPlugin.TalsaVanPaymentType.Name})");
                            }
                            else
                            {
                                IPaymentItem paymentItem;
                                // For delivery orders the plugin's payment type is looked up among
                                // all payments, for other orders only among the non-forced ones.
                                if (order is IDeliveryOrder)
                                {
                                    paymentItem = order.Payments?.FirstOrDefault(p => p.Type.Id == TalsaVanPlugin.TalsaVanPaymentType.Id);
                                }
                                else
                                {
                                    paymentItem = orderPaymentsWithoutForcedPaymentTypes?.FirstOrDefault(p => p.Type.Id == TalsaVanPlugin.TalsaVanPaymentType.Id);
                                }
                                if (paymentItem != null)
                                {
                                    // If the TalsaVan payment already equals the order result
                                    // sum or this invoice's amount (recorded on an earlier tick),
                                    // nothing is changed. Otherwise the invoice amount is added on
                                    // top: an existing 300 plus an invoice of 500 gives 800.
                                    if(order.ResultSum == paymentItem.Sum || paymentItem.Sum == orderSumToSaveInMoney)
                                    {
                                        PluginContext.Log.Info($"Payment \"{TalsaVanPlugin.TalsaVanPaymentType.Name}\" sum = order.ResultSum");
                                    }
                                    else
                                    {
                                        PluginContext.Operations
                                            .ChangePaymentItemSum(paymentItem.Sum + orderSumToSaveInMoney, null, null, paymentItem, order, _credentials);
                                        PluginContext.Log.Info($"Payment \"{TalsaVanPlugin.TalsaVanPaymentType.Name}\" changed sum to {paymentItem.Sum + orderSumToSaveInMoney}");
                                    }
                                }
                                else
                                {
                                    // No payment of the plugin's type yet, so one is added for the
                                    // invoice amount, split by order kind as in the removal
                                    // branch.
                                    if (order is IDeliveryOrder)
                                    {
                                        PluginContext.Operations.AddPreliminaryPaymentItem(orderSumToSaveInMoney, null, TalsaVanPlugin.TalsaVanPaymentType,
                                  order as IDeliveryOrder, _credentials);
                                    }
                                    else
                                    {
                                        PluginContext.Operations.AddPaymentItem(orderSumToSaveInMoney, null, TalsaVanPlugin.TalsaVanPaymentType, order, _credentials);
                                    }
                                    PluginContext.Log.Info($"Payment added {orderSumToSaveInMoney} ({TalsaVanPlugin.TalsaVanPaymentType.Name})");
                                }
                            }



                            // Reloaded by id so the status and pay steps see the payments just
                            // added or changed.
                            order = PluginContext.Operations.GetOrderById(orderId);
                            var deliveryOrder = order as IDeliveryOrder;

                            // Courier deliveries with closeDeliveryOrder on are moved through
                            // delivery status instead of being paid here; every other order goes
                            // to the else branch.
                            if (deliveryOrder != null && order.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByCourier && Resto.Front.Plugin.TalsaVan.Properties.Settings.Default.closeDeliveryOrder)
                            {
                                // Compared by enum order: any status before OnWay cannot be set to
                                // delivered, so the cashier is warned and the record is kept for
                                // the next tick.
                                if (deliveryOrder.DeliveryStatus < Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)
                                {
                                    PluginContext.Operations.AddWarningMessage($"Не могу перевести заказ №{order.Number} в статус \"Доставлен\"\nПереведите заказ в статус \"Отправлен\"", "TalsaVan");
                                }
                                else if (deliveryOrder.DeliveryStatus == Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)  // если заказ в пути - изменим статус на доставлен 
                                {

                                    // Both changes go into one edit session and take effect only
                                    // when SubmitChanges runs with the plugin credentials.
                                    var editSession = PluginContext.Operations.CreateEditSession();

                                    editSession.SetDeliveryDelivered(deliveryOrder);
                                    editSession.ChangeDeliveryActualDeliverTime(DateTime.Now.ToLocalTime(), deliveryOrder);

                                    PluginContext.Operations.SubmitChanges(_credentials, editSession);

                                    PluginContext.Log.Info($"Order responseTransaction changed to delivered");
                                }
                                else if (deliveryOrder.DeliveryStatus > Resto.Front.Api.Data.Brd.DeliveryStatus.Delivered)
                                {
                                    // Statuses after Delivered get a warning that the order is
                                    // closed or cancelled, and the record is dropped; Delivered
                                    // itself matches no branch and keeps the record.
                                    PluginContext.Operations.AddWarningMessage($"Не могу перевести заказ №{order.Number} в статус \"Доставлен\".\nЗаказ закрыт или отменен", "TalsaVan");

                                    PluginContext.Log.Info($"Deleting order #{orderNumber} external data. Order status = {deliveryOrder.DeliveryStatus}");
                                    OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                }
                            }
                            else
                            {
                                order = PluginContext.Operations.GetOrderById(orderId);
                                try
                                {
                                    // Banquet orders are neither paid nor announced; for the rest,
                                    // paidOrder chooses between paying the order with PayOrder and
                                    // only notifying the cashier that payment arrived. The record
                                    // is removed once these steps finish without an exception.
                                    if (order.IsBanquetOrder == false)
                                    {
                                        if (Resto.Front.Plugin.TalsaVan.Properties.Settings.Default.paidOrder)
                                        {
                                            PluginContext.Operations.PayOrder(_credentials, order);
                                            PluginContext.Log.Info($"Order {order.Number} paid");
                                        }
                                        else
                                        {
                                            PluginContext.Operations.AddNotificationMessage($"Поступила оплата в заказ #{order.Number}", "TalsaVan");
                                            PluginContext.Log.Info($"Order {order.Number} payment saved");
                                        }
                                    }
                                    else
                                    {
                                        PluginContext.Log.Info($"Order {order.Number} is Banquet");
                                    }
                                    OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                }
                                catch (Exception ex1)
                                {
                                    // A refused payment (personal shift not open) goes to its own
                                    // handler below.
                                    if (ex1 is Resto.Front.Api.Exceptions.PaymentActionFailedException)
                                    {
                                        throw;
                                    }
                                    // The lock error is rethrown as a plain Exception to reach the
                                    // general catch and a retry; any other error is only logged,
                                    // which skips DeleteOrderInfo and keeps the record for a later
                                    // tick.
                                    if (ex1.Message.Contains("One or more objects used in edit session are already in use"))
                                    {
                                        throw new Exception(ex1.Message);
                                    }
                                    PluginContext.Log.Error($"{ex1}");
                                }
                            }

                            //Закрываем курьерский заказ через API-сервер
                            // Only a delivery that has been sent (OnWay or later) is closed there.
                            if ((order is IDeliveryOrder) && order.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier && Resto.Front.Plugin.TalsaVan.Properties.Settings.Default.closeDeliveryOrder
                                && (order as IDeliveryOrder).DeliveryStatus >= Resto.Front.Api.Data.Brd.DeliveryStatus.OnWay)
                            {
                                // `order` still holds the state read before the edit session
                                // above, so a delivery that was OnWay and has just been marked
                                // delivered also reaches this call.
                                PluginContext.Log.Info("Closing order by apiTransport.");
                                // The response's CorrelationId is polled below; a null response
                                // ends this invoice through `continue` to the retry condition.
                                Transport.DTOs.Responses.Response resp = _transportApiClient.CloseDeliveryOrderByID((order as IDeliveryOrder).DeliveryId);
                                
                                if (resp == null)
                                {
                                    continue;
                                }

                                const int maxRequestsAmount = 10; //Количество повторов запроса, необходимых для завершения одной команды
                                int counter = 0;

                                // Polls at most ten times: "InProgress" waits 1 s and asks again,
                                // a null status asks again at once, "Error" stops with a warning,
                                // and any other state counts as success, so waiting lasts about
                                // ten seconds at most.
                                do
                                {
                                    counter++;

                                    var status = _transportApiClient.CheckOrdersStatus(resp.CorrelationId);
                                    if (status == null)
                                    {
                                        PluginContext.Log.Warn("Не удалось закрыть заказ - сервер не вернул статус");
                                    }
                                    else if (status.State == "Error")
                                    {
                                        PluginContext.Log.Warn("Не удалось закрыть заказ - " + status.Exception.Message);
                                        break;
                                    }
                                    else if (status.State == "InProgress")
                                    {
                                        PluginContext.Log.Info($"Статус операции: InProgress. Попытка {counter}. Ответ сервера: {Newtonsoft.Json.JsonConvert.SerializeObject(status)}");
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                    else
                                    {
                                        PluginContext.Log.Info("Заказ успешно закрыт.");
                                        break;
                                    }

                                } while (counter < maxRequestsAmount);
                            }
                        }
                        catch (Resto.Front.Api.Exceptions.PaymentActionFailedException exp)
                        {

                            // Only the unopened personal session case is reported, and `return`
                            // ends the whole tick for the remaining invoices; any other refused
                            // payment leaves errorMessage empty, so the next invoice is taken.
                            if (exp.Message.Contains("UserPersonalSessionNotOpened"))
                            {
                                PluginContext.Operations.AddErrorMessage("Необходимо открыть личную смену у пользователя с пинкодом " + Resto.Front.Plugin.TalsaVan.Properties.Settings.Default.iikoUserPin, "TalsaVan");
                                return;
                            }                    
                        }
                        catch (Exception ex)
                        {
                            // Joins the messages of the exception and every inner exception so
                            // text from a wrapped cause can be matched below.
                            errorMessage = GetAllExceptionMessages(ex);
                            PluginContext.Log.Error($"{ex}");
                            // The cashier is asked to set the order to the sent status;
                            // errorMessage lacks the lock text, so this invoice is not retried.
                            if (errorMessage.Contains("Can deliver only if delivery is OnWay"))
                            {
                                PluginContext.Operations.AddErrorMessage($"Не могу добавить внешний платеж TalsaVan, необходимо сменить статус заказа {orderNumber} на \"Отправлен\"", "TalsaVan");
                            }
                            else if (errorMessage.Contains("personal shift") || errorMessage.Contains("личная смена"))
                            {
                                // Ends the whole tick, as the same missing shift would fail every
                                // remaining invoice.
                                PluginContext.Operations.AddErrorMessage("Необходимо открыть личную смену у пользователя с пинкодом " + Resto.Front.Plugin.TalsaVan.Properties.Settings.Default.iikoUserPin, "TalsaVan");
                                return;
                            }
                            else if (errorMessage.Contains("One or more objects used in edit session are already in use"))
                            {
                                // The cashier is asked to leave the order; errorMessage keeps the
                                // lock text, so the loop condition retries this invoice after 3 s
                                // as long as the error recurs.
                                PluginContext.Operations.AddErrorMessage($"Не могу добавить внешний платеж TalsaVan, необходимо выйти из-за заказа {orderNumber}", "TalsaVan");
                            }
                            else
                            {
                                // Any other failure is shown to the cashier as its joined message
                                // text.
                                PluginContext.Operations.AddErrorMessage(errorMessage ?? "", "TalsaVan");
                            }
                        }
                    }
                    while (errorMessage.Contains("One or more objects used in edit session are already in use"));
                }
            }

            catch (Exception ex)
            {
                // Failures outside the per-invoice handling, such as loading the records or the
                // status request, are only logged; the next tick tries again.
                PluginContext.Log.Error($"{ex}");
            }
            finally
            {
                // Cleared on every exit, including the early returns, so the next tick can run.
                _isWorking = false;
            }
        }

        /// <summary>
        /// Recursive: the exception's message, then each inner exception's message on its own line;
        /// an exception with message A wrapping one with message B gives "A\nB".
        /// </summary>
        private static string GetAllExceptionMessages(Exception ex)
        {
            return ex.Message + (ex.InnerException != null ? "\n" + GetAllExceptionMessages(ex.InnerException) : string.Empty);
        }
    }
}

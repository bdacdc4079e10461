/*
 * Plugs the payment system into the POS front as a payment processor whose active work is refunds.
 * Most interface members are empty or return fixed values; ReturnPayment and
 * ReturnPaymentWithoutOrder both check the order id and hand off to Return. Return looks up the
 * order with its stored payment number and result sum, asks the TalsaVan client to refund, and
 * asks the cashier what to do on failure. A completed refund, a choice to refund only on the POS
 * side and a zero payment number all end by adding the order id to the shared StornedOrders
 * collection.
 */
#region using

using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Plugin.TalsaVan.Models;

#endregion

namespace Resto.Front.Plugin.TalsaVan
{
    public class PaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        public string PaymentSystemKey => "TalsaVan";

        public string PaymentSystemName => "TalsaVan";

        /// <summary>
        /// Silent payment is always allowed; PaySilently itself does nothing.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => true;

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Dispose()
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;

        /// <summary>
        /// Interactive payment is not supported and always throws NotImplementedException.
        /// </summary>
        public void Pay(decimal sum, Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => throw new NotImplementedException("Cannot paid by this method");

        public void PaySilently(decimal sum, Api.Data.Orders.IOrder order, Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Without an order id nothing can be looked up, so the cashier is told to refund
            // manually and StornedOrders is left unchanged.
            if (orderId == null)
            {
                PluginContext.Log.Info("Order without id returned only in IIKO.");
                viewManager.ShowOkPopup("TalsaVan", $"Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете TalsaVan.");
                return;
            }
            Return(sum, (Guid)orderId, viewManager);
        }

        /// <summary>
        /// Handled exactly like ReturnPayment.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            if (orderId == null)
            {
                PluginContext.Log.Info("Order without id returned only in IIKO.");
                viewManager.ShowOkPopup("TalsaVan", $"Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете TalsaVan.");
                return;
            }
            Return(sum, (Guid)orderId, viewManager);
        }
        /// <summary>
        /// The inner loop retries the refund call while the cashier answers Yes to a failed status;
        /// the outer loop reruns the lookup and refund when an exception occurs and the cashier
        /// answers Yes. Cancel at either prompt throws OperationCanceledException and skips
        /// StornedOrders.
        /// </summary>
        private void Return(decimal sum, Guid orderId, IViewManager viewManager)
        {
            // The popup result is read as null for Cancel, true for Yes and false for No.
            bool? repeat = false;
            do
            {
                try
                {
                    var order = PluginContext.Operations.TryGetOrderById(orderId);
                    // An order that cannot be found returns before StornedOrders.Add, unlike the
                    // other manual-refund paths.
                    if (order == null)
                    {
                        PluginContext.Log.Info("Order is null and returned only in IIKO.");
                        viewManager.ShowOkPopup("TalsaVan", $"Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете TalsaVan.");
                        return;
                    }
                    string paymentStatus = string.Empty;
                    string paymentStatusError = string.Empty;
                    var paymentNum = OrderExternalDataHelper.GetOrderPaymentNumber(orderId);
                    // Both values come from data stored on the order earlier and go to the refund
                    // call together with the requested sum.
                    var resultSum = OrderExternalDataHelper.GetOrderResultSum(orderId);
                    PluginContext.Log.Info($"Returning: sum {resultSum}, payment {paymentNum}, order {order.Number}");
                    // Reset so that a "Yes" from an earlier exception does not repeat the outer
                    // loop once the inner loop has finished or the branch below has continued.
                    repeat = false;
                    // A zero payment number skips the remote refund; continue jumps to the outer
                    // loop test, which is false after the reset above, so the order is still
                    // recorded.
                    if (paymentNum == 0)
                    {
                        PluginContext.Log.Info($"Order ({order.Number}) returned only in IIKO.");
                        viewManager.ShowOkPopup("TalsaVan", $"Ошибка при возврате оплаты по заказу({order.Number}). Необходимо вручную произвести возврат средств в личном кабинете TalsaVan.");
                        continue;
                    }
                    do
                    {
                        // If the call returns false with status success, neither branch runs, the
                        // inner loop ends and, with repeat false, the order is recorded.
                        if (TalsaVanPlugin.TalsaVanClient.RefundOrderPayment(paymentNum, resultSum, sum, out paymentStatus, out paymentStatusError))
                        {
                            PluginContext.Log.Info($"Payment returned successfully ({order.Number})");
                            repeat = false;
                            break;
                        }
                        else if (paymentStatus != "success")
                        {
                            repeat = viewManager.ShowYesNoCancelPopup("TalsaVan", $"Ошибка при возврате оплаты по заказу {order.Number}. Cтатус операции: {paymentStatus}. " +
                                $"Текст ошибки: {paymentStatusError}. Повторить попытку?\n" +
                                $"\"Да\" - повторить попытку вернуть оплату через TalsaVan;\n" +
                                $"\"Нет\" - произвести возврат только в iiko;\n" +
                                $"\"Отмена\" - отменить операцию возврата;");
                            if (repeat == null)
                            {
                                PluginContext.Log.Warn($"Order ({order.Number}) payment is not returned.");
                                throw new OperationCanceledException("Операция отменена");
                            }
                            if (repeat.Value)
                            {
                                // This status is what keeps the inner loop going for another
                                // attempt.
                                paymentStatus = "RefundInProcess";
                            }
                            else
                            {
                                viewManager.ShowOkPopup("TalsaVan", "Возврат средств через TalsaVan отменен. Необходимо вручную произвести возврат средств в личном кабинете TalsaVan.");
                                PluginContext.Log.Warn($"Order ({order.Number}) returned only in IIKO.");
                                // Leaves the inner loop. "repeat" is false, so the outer loop
                                // ends too and the order is recorded in StornedOrders.
                                break;
                            }
                        }
                    }
                    while (paymentStatus == "RefundInProcess");
                }
                catch (Exception e)
                {
                    // The cancel exception thrown inside the try is caught here too, so it is
                    // recognised by its message and rethrown instead of prompting again.
                    if (e.Message == "Операция отменена")
                    {
                        throw new OperationCanceledException("Операция отменена");
                    }
                    repeat = viewManager.ShowYesNoCancelPopup("TalsaVan", $"Ошибка при возврате оплаты по заказу: {e.Message}. Повторить попытку?\n" +
                         $"\"Да\" - повторить попытку вернуть оплату через TalsaVan;\n" +
                         $"\"Нет\" - произвести возврат только в iiko;\n" +
                         $"\"Отмена\" - отменить операцию возврата;");
                    if (repeat == null)
                    {
                        PluginContext.Log.Warn($"Order payment is not returned.\n{e}");
                        throw new OperationCanceledException("Операция отменена");
                    }
                    else if (repeat.Value)
                    {
                        repeat = true;
                    }
                    else
                    {
                        viewManager.ShowOkPopup("TalsaVan", "Возврат средств через TalsaVan отменен. Необходимо вручную произвести возврат средств в личном кабинете TalsaVan.");
                        PluginContext.Log.Warn($"Order returned only in IIKO.");
                        // Leaves the outer loop so the order is recorded as refunded on the POS
                        // side only.
                        break;
                    }
                }
            }
            while (repeat ?? false);
            // Reached after success, a No answer, a zero payment number or a false return with
            // status success.
            TalsaVanPlugin.StornedOrders.Add(orderId);
        }
    }
}

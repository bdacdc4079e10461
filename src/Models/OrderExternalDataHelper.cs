/*
 * Keeps one JSON copy of OrderToCheck per order under the "TalsaVan" external-data key of the
 * front API, and reads it back. TryAddOrUpdate waits, deletes any entry that GetOrderToCheck
 * finds, and then adds the new JSON, trying again every five seconds while the order is in use.
 * DeleteOrderInfo also retries while the order is in use, and in that case it tries to delete
 * through the current-order editor. GetOrdersToCheckList collects the entries of open orders and
 * deletes any entry whose stored OrderId does not match its order. Every write passes the
 * credentials obtained once from the PIN in settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Plugin.TalsaVan.Properties;

namespace Resto.Front.Plugin.TalsaVan.Models
{
    /// <summary>
    /// Reads and writes the JSON copy of OrderToCheck stored on each order under the "TalsaVan"
    /// external-data key, one entry per order.
    /// </summary>
    public class OrderExternalDataHelper
    {
        /// <summary>
        /// Initialized once, on first use of the class, by authenticating with the PIN from
        /// settings; an exception thrown here surfaces as a type initialization failure of the
        /// class.
        /// </summary>
        private static ICredentials _credentials =
            PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin);

        /// <summary>
        /// Returns true once the new data is added. Returns false for a null order or for any error
        /// other than EntityAlreadyInUseException, which instead loops until an attempt succeeds.
        /// </summary>
        public static async Task<bool> TryAddOrUpdate(IOrder order, OrderToCheck newOrderToCheck)
        {
            // Every call waits five seconds before the first attempt, so callers awaiting it are
            // delayed at least that long.
            await Task.Delay(5000);
            var tryAgain = true;
            while (tryAgain)
            {
                // Cleared at the start of each pass, so only the in-use catch below sends the loop
                // round again.
                tryAgain = false;
                try
                {
                    if (order == null)
                    {
                        PluginContext.Log.Info("Error order null");
                        return false;
                    }

                    // Existing data is deleted before the add, so the order keeps a single
                    // TalsaVan entry.
                    if (GetOrderToCheck(order.Id) != null)
                    {
                        // The order is fetched again by Id so the delete receives the order as it
                        // currently stands, not the caller's instance.
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        PluginContext.Operations.DeleteOrderExternalData("TalsaVan", order,
                            _credentials);
                        PluginContext.Log.Info($"DeleteOrderExternalData order #{order.Number} (ID {order.Id})");
                    }

                    // Fetched again after the delete, because the delete has just changed the
                    // order.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    PluginContext.Operations.AddOrderExternalData("TalsaVan",
                        JsonConvert.SerializeObject(newOrderToCheck), false, order, _credentials);
                    // The log uses the number and Id from the new data, not from the order object.
                    PluginContext.Log.Info(
                        $"AddOrderExternalData order #{newOrderToCheck.OrderNumber} (ID {newOrderToCheck.OrderId})");

                    return true;
                }
                catch (EntityAlreadyInUseException)
                {
                    // After a delete, order here is the re-fetched instance, so this log shows its
                    // Number.
                    PluginContext.Log.Warn(
                        $"Could not add order #{order.Number} (ID {order.Id}) data, order is being edited, next attempt in 5 seconds");
                    await Task.Delay(5000);
                    tryAgain = true;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and not retried, so the order may be left with
                    // its old entry deleted and no new one added.
                    PluginContext.Log.Error($"{ex}");
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Only New or Bill orders not listed in StornedOrders are scanned; orders without
        /// TalsaVan data are skipped.
        /// </summary>
        public static List<OrderToCheck> GetOrdersToCheckList()
        {
            var ordersToCheckList = new List<OrderToCheck>();
            // Orders whose Id is in TalsaVanPlugin.StornedOrders, and orders in any status other
            // than New or Bill, are left out before any external data is read.
            var ordersWithTalsaVanData = PluginContext.Operations.GetOrders(false, false).Where(order =>
                !TalsaVanPlugin.StornedOrders.Contains(order.Id) &&
                (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill));
            foreach (var order in ordersWithTalsaVanData)
            {
                try
                {
                    var externalData =
                        PluginContext.Operations.TryGetOrderExternalDataByKey(order, "TalsaVan");
                    // A null or empty value means the order has no TalsaVan entry.
                    if (string.IsNullOrEmpty(externalData))
                        continue;

                    var orderToCheck = JsonConvert.DeserializeObject<OrderToCheck>(externalData);
                    // An entry whose stored OrderId is not this order's Id is deleted, not
                    // returned; DeleteOrderInfo can block here, sleeping five seconds per retry
                    // while the order is in use.
                    if (order.Id != orderToCheck.OrderId)
                    {
                        PluginContext.Log.Error(
                            $"Удаляем несоответствующие данные заказа {order.Number} ({order.Id}): {orderToCheck.OrderId}");
                        DeleteOrderInfo(order.Id);
                        continue;
                    }

                    ordersToCheckList.Add(orderToCheck);
                }
                catch (Exception ex)
                {
                    // A failure on one order is logged with its message only, and the scan goes on
                    // with the next order.
                    PluginContext.Log.Error($"Ошибка обработки заказа {order.Id}: {ex.Message}");
                }
            }

            if (ordersToCheckList.Count > 0)
            {
                PluginContext.Log.Info($"Найдено счетов для проверки: {ordersToCheckList.Count}");
            }
            return ordersToCheckList;
        }

        /// <summary>
        /// Loops until the delete succeeds or a non-in-use error ends it. When the order is in use,
        /// it tries the current-order editor first, then sleeps five seconds on the calling thread
        /// and tries again.
        /// </summary>
        public static void DeleteOrderInfo(Guid orderId)
        {
            var tryAgain = true;
            while (tryAgain)
            {
                tryAgain = false;
                try
                {
                    // On success tryAgain stays false, so the loop ends after this pass.
                    var order = PluginContext.Operations.GetOrderById(orderId);
                    PluginContext.Operations.DeleteOrderExternalData("TalsaVan", order,
                        _credentials);
                    PluginContext.Log.Info($"Данные TalsaVan для заказа {order.Number} ({order.Id}) успешно удалены");
                }
                catch (EntityAlreadyInUseException)
                {
                    try
                    {
                        // Only the order asked for is edited; another order on the screen is left
                        // alone and the delete is tried again below.
                        var deleted = false;
                        // The callback gets a pair: the first item is the order shown in the
                        // editor, the second is the object the delete is called on.
                        PluginContext.Operations.TryEditCurrentOrder(x =>
                        {
                            if (x.Item1.Id != orderId) return;
                            x.Item2.DeleteOrderExternalData("TalsaVan", x.Item1,
                                _credentials);
                            deleted = true;
                            PluginContext.Log.Info(
                                $"Данные TalsaVan для заказа {x.Item1.Number} ({x.Item1.Id}) удалены через TryEditCurrentOrder");
                        });
                        // break leaves the while loop at once, skipping the sleep and the retry.
                        if (deleted) break;
                    }
                    catch (Exception ex)
                    {
                        // Errors whose message contains "Current screen doesn't support this
                        // operation" are not logged; either way the code falls through to the
                        // sleep and a retry.
                        if (!ex.Message.Contains("Current screen doesn't support this operation"))
                        {
                            PluginContext.Log.Warn($"TryEditCurrentOrder error:\n{ex}");
                        }
                    }

                    Thread.Sleep(5000);

                    tryAgain = true;
                }
                catch (Exception ex)
                {
                    // Any other error ends the loop without a retry, leaving the data in place.
                    PluginContext.Log.Error($"{ex}");
                }
            }
        }

        /// <summary>
        /// Returns 0 when the order has no TalsaVan data or reading it fails.
        /// </summary>
        public static long GetOrderInvoiceNumber(Guid orderId)
        {
            try
            {
                var externalData = PluginContext.Operations
                    .TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId),
                        "TalsaVan");
                // Reads the order's TalsaVan JSON and returns only its InvoiceNumber; a missing
                // order or malformed JSON throws into the catch below.
                return string.IsNullOrEmpty(externalData)
                    ? 0
                    : JsonConvert.DeserializeObject<OrderToCheck>(externalData).InvoiceNumber;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetOrderInvoiceNumber   ", ex);
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 when the order has no TalsaVan data or reading it fails.
        /// </summary>
        public static long GetOrderPaymentNumber(Guid orderId)
        {
            try
            {
                var externalData = PluginContext.Operations
                    .TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId),
                        "TalsaVan");
                // Same read as GetOrderInvoiceNumber, returning only PaymentNumber.
                return string.IsNullOrEmpty(externalData)
                    ? 0
                    : JsonConvert.DeserializeObject<OrderToCheck>(externalData).PaymentNumber;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetOrderPaymentNumber   ", ex);
            }

            return 0;
        }


        /// <summary>
        /// Returns zero when the order has no TalsaVan data or reading it fails.
        /// </summary>
        public static decimal GetOrderResultSum(Guid orderId)
        {
            try
            {
                var externalData = PluginContext.Operations
                    .TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId),
                        "TalsaVan");
                // Same read again, returning only OrderResultSum.
                return string.IsNullOrEmpty(externalData)
                    ? decimal.Zero
                    : JsonConvert.DeserializeObject<OrderToCheck>(externalData).OrderResultSum;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetOrderResultSum   ", ex);
            }

            return decimal.Zero;
        }

        /// <summary>
        /// Returns the whole stored entry, or null when there is none or reading fails;
        /// TryAddOrUpdate uses a non-null result to decide whether to delete first.
        /// </summary>
        public static OrderToCheck GetOrderToCheck(Guid orderId)
        {
            try
            {
                var externalData = PluginContext.Operations
                    .TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId),
                        "TalsaVan");
                if (!string.IsNullOrEmpty(externalData))
                {
                    return JsonConvert.DeserializeObject<OrderToCheck>(externalData);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("GetOrderToCheck   ", ex);
            }

            return null;
        }
    }
}

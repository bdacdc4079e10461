// Stand-in for the iikoFront cash terminal: an in-memory front behind the plugin API stand-in
// (Api.cs). It does the front's part that the plugin's calls need, with the front's rules, and no
// more; a host program (the example, the tests) sets it up and plays the cashier.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static partial class PluginContext
    {
        internal static InMemoryFront Front { get; private set; }

        internal static void Attach(InMemoryFront front)
        {
            Front = front;
            Operations = front;
            Notifications = front;
            Log = front;
        }

        public static void Shutdown(string reason)
        {
            Log.Warn("Plugin asked to shut down: " + (reason ?? "no reason given"));
            Front.AddShutdownRequest(reason);
        }
    }

    public class InMemoryFront : IOperationService, INotificationService, ILog, IViewManager,
        ITerminalSettings, IRestaurant, ITerminalsGroup, IReceiptPrinter, IPointOfSale, IPaymentDataContext
    {
        public const string InUseMessage = "One or more objects used in edit session are already in use";

        private readonly object _sync = new object();
        private readonly List<User> _users = new List<User>();
        private readonly List<PaymentType> _paymentTypes = new List<PaymentType>();
        private readonly List<Order> _orders = new List<Order>();
        private readonly List<Reserve> _reserves = new List<Reserve>();
        private readonly List<IPaymentProcessor> _paymentSystems = new List<IPaymentProcessor>();
        private readonly List<Func<Guid, BillCheque>> _billChequeHandlers = new List<Func<Guid, BillCheque>>();
        private readonly Queue<(bool?, Action)> _popupAnswers = new Queue<(bool?, Action)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly IScheduler _notifier = new EventLoopScheduler();
        private Guid? _orderInEdit;
        private int _lastOrderNumber;

        /// <summary>
        /// Creates the front and sets PluginContext up on it.
        /// </summary>
        public InMemoryFront()
        {
            PluginContext.Attach(this);
        }

        #region Setup and what the host program reads

        public string CompanyName { get; set; } = "Restaurant";
        public string TerminalsGroupName { get; set; } = "Terminals";
        public Guid Id { get; } = Guid.NewGuid();
        public bool IsMainTerminal { get; set; } = true;

        /// <summary>The order open on the cashier's screen, or null.</summary>
        public Guid? OrderOnScreen { get; set; }

        /// <summary>An order open on another terminal, in use for every change here, or null.</summary>
        public Guid? OrderOpenElsewhere { get; set; }

        private readonly List<(string Kind, string Text)> _messages = new List<(string, string)>();
        private readonly List<(string Level, string Text)> _logLines = new List<(string, string)>();
        private readonly List<string> _popups = new List<string>();
        private readonly List<string> _shutdownRequests = new List<string>();

        public IReadOnlyList<(string Kind, string Text)> Messages => Snapshot(_messages);
        public IReadOnlyList<(string Level, string Text)> LogLines => Snapshot(_logLines);
        public IReadOnlyList<string> Popups => Snapshot(_popups);
        public IReadOnlyList<string> ShutdownRequests => Snapshot(_shutdownRequests);

        private IReadOnlyList<T> Snapshot<T>(List<T> list)
        {
            lock (_sync) return list.ToList();
        }

        internal void AddShutdownRequest(string reason)
        {
            lock (_sync) _shutdownRequests.Add(reason);
        }

        public IReadOnlyList<IPaymentProcessor> PaymentSystems
        {
            get { lock (_sync) return _paymentSystems.ToList(); }
        }

        string ITerminalsGroup.Name => TerminalsGroupName;

        public User AddUser(string name, string pin, bool personalShiftOpen)
        {
            var user = new User { Name = name, Pin = pin, PersonalShiftOpen = personalShiftOpen };
            lock (_sync) _users.Add(user);
            return user;
        }

        public PaymentType AddPaymentType(string name, bool isActive = true, string paymentSystemKey = null)
        {
            var type = new PaymentType { Name = name, IsActive = isActive, PaymentSystemKey = paymentSystemKey };
            lock (_sync) _paymentTypes.Add(type);
            return type;
        }

        public Order CreateOrder(IOrderType orderType)
        {
            return AddOrder(new Order(), orderType);
        }

        public DeliveryOrder CreateDeliveryOrder(IOrderType orderType, string email, string phone, IClient client, DeliveryStatus status)
        {
            return AddOrder(new DeliveryOrder { Email = email, Phone = phone, Client = client, DeliveryStatus = status }, orderType);
        }

        private T AddOrder<T>(T order, IOrderType orderType) where T : Order
        {
            lock (_sync)
            {
                order.Number = ++_lastOrderNumber;
                order.OrderType = orderType;
                _orders.Add(order);
            }
            return order;
        }

        public Reserve AddReserve(IClient client, IOrder order)
        {
            var reserve = new Reserve { Client = client, Order = order };
            lock (_sync) _reserves.Add(reserve);
            return reserve;
        }

        /// <summary>
        /// The answer the next yes/no/cancel popup gets: true, false, or null for cancel;
        /// whenShown runs once that popup has been shown, before the answer is returned.
        /// </summary>
        public void QueuePopupAnswer(bool? answer, Action whenShown = null)
        {
            lock (_sync) _popupAnswers.Enqueue((answer, whenShown));
        }

        /// <summary>
        /// Prints the order's bill: the order goes to Bill, every BillChequePrinting subscriber is
        /// asked, and the parts they return are handed back for printing.
        /// </summary>
        public IReadOnlyList<BillCheque> PrintBill(Guid orderId)
        {
            Change(GetOrder(orderId), order => order.Status = OrderStatus.Bill);
            List<Func<Guid, BillCheque>> handlers;
            lock (_sync) handlers = _billChequeHandlers.ToList();
            return handlers.Select(handler => handler(orderId)).Where(cheque => cheque != null).ToList();
        }

        public void CloseCafeSession()
        {
            _cafeSessionClosing.OnNext((this, this));
        }

        /// <summary>
        /// The front's storno of a closed order: each payment of a type bound to a registered
        /// payment system is returned through it. An OperationCanceledException aborts the storno
        /// and the order stays closed (false); otherwise the order is deleted (true).
        /// </summary>
        public bool Storno(Guid orderId)
        {
            var order = GetOrder(orderId);
            if (order.Status != OrderStatus.Closed)
                throw new InvalidOperationException($"Only a closed order can be storned, order {order.Number} is {order.Status}");
            User cashier;
            lock (_sync) cashier = _users.FirstOrDefault();
            foreach (var payment in order.PaymentItems.ToList())
            {
                var processor = PaymentSystems.FirstOrDefault(p => p.PaymentSystemKey == payment.PaymentType.PaymentSystemKey);
                if (processor == null)
                    continue;
                try
                {
                    processor.ReturnPayment(payment.Sum, order.Id, payment.PaymentType.Id, Guid.NewGuid(), this,
                        cashier, this, this, this);
                }
                catch (OperationCanceledException)
                {
                    Info($"Storno of order {order.Number} aborted");
                    return false;
                }
            }
            lock (_sync) order.Status = OrderStatus.Deleted;
            Announce(order);
            return true;
        }

        #endregion

        #region IOperationService

        public ITerminalSettings GetHostTerminalSettings() => this;

        public IRestaurant GetHostRestaurant() => this;

        public ITerminalsGroup GetHostTerminalsGroup() => this;

        public ICredentials AuthenticateByPin(string pin)
        {
            lock (_sync)
            {
                var user = _users.FirstOrDefault(u => u.Pin == pin);
                if (user == null)
                    throw new InvalidOperationException("Wrong PIN");
                return new Credentials(user);
            }
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isPaymentSystemForChequeSplit)
        {
            lock (_sync) _paymentSystems.Add(paymentProcessor);
            return Disposable(() => { lock (_sync) _paymentSystems.Remove(paymentProcessor); });
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes()
        {
            lock (_sync) return _paymentTypes.Where(t => t.IsActive).ToList();
        }

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor)
        {
            lock (_sync)
                return _paymentTypes.Where(t => t.IsActive && t.PaymentSystemKey == paymentProcessor.PaymentSystemKey).ToList();
        }

        public void AddErrorMessage(string message, string source) => AddMessage("Error", message, source);

        public void AddWarningMessage(string message, string source) => AddMessage("Warning", message, source);

        public void AddNotificationMessage(string message, string source) => AddMessage("Notification", message, source);

        private void AddMessage(string kind, string message, string source)
        {
            lock (_sync) _messages.Add((kind, message));
            Console.WriteLine($"[{kind} message from {source}] {message}");
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
        {
            lock (_sync)
                return _orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) &&
                                          (includeClosed || o.Status != OrderStatus.Closed)).ToList();
        }

        public IOrder GetOrderById(Guid orderId) => GetOrder(orderId);

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_sync) return _orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IReadOnlyList<IReserve> GetReserves()
        {
            lock (_sync) return _reserves.ToList();
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_sync) return GetOrder(order.Id).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        // Only public external data (sent to the server) is frozen once the order is closed; the
        // terminal's private data can still be added and deleted.
        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            Change(order, o =>
            {
                o.ExternalData[key] = value;
                if (isPublic) o.PublicExternalDataKeys.Add(key);
                else o.PublicExternalDataKeys.Remove(key);
            }, !isPublic && !GetOrder(order.Id).PublicExternalDataKeys.Contains(key));
        }

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
        {
            Change(order, o =>
            {
                o.ExternalData.Remove(key);
                o.PublicExternalDataKeys.Remove(key);
            }, !GetOrder(order.Id).PublicExternalDataKeys.Contains(key));
        }

        /// <summary>
        /// additionalData and credentials are ignored in this stub, so the payment item is added
        /// with no extra data and with no check of the user's rights. iikoFront keeps the
        /// additional data on the payment item and checks the permissions of the user behind the
        /// credentials.
        /// </summary>
        public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            return AddPayment(sum, paymentType, order, false);
        }

        public IPaymentItem AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials)
        {
            if (order == null)
                throw new ArgumentException("Preliminary payments are for delivery orders only");
            return AddPayment(sum, paymentType, order, true);
        }

        private PaymentItem AddPayment(decimal sum, IPaymentType paymentType, IOrder order, bool isPreliminary)
        {
            var type = (PaymentType)paymentType;
            var payment = new PaymentItem
            {
                Sum = sum,
                PaymentType = type,
                IsExternal = type.PaymentSystemKey != null,
                IsPreliminary = isPreliminary
            };
            Change(order, o => o.PaymentItems.Add(payment));
            return payment;
        }

        /// <summary>
        /// tipsSum and additionalData are ignored in this stub, so only the payment's Sum changes.
        /// iikoFront applies them to the payment item as well.
        /// </summary>
        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, object additionalData, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Change(order, o => FindPayment(o, paymentItem).Sum = sum);
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => DeletePayment(paymentItem, order);

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => DeletePayment(paymentItem, order);

        public void DeletePreliminaryPaymentItem(IPaymentItem paymentItem, IDeliveryOrder order, ICredentials credentials) => DeletePayment(paymentItem, order);

        private void DeletePayment(IPaymentItem paymentItem, IOrder order)
        {
            Change(order, o =>
            {
                var payment = FindPayment(o, paymentItem);
                if (payment.Status == PaymentStatus.Processed)
                    throw new InvalidOperationException($"Processed payment {payment.Sum} ({payment.Type.Name}) cannot be deleted");
                o.PaymentItems.Remove(payment);
            });
        }

        public void PayOrder(ICredentials credentials, IOrder order)
        {
            Change(order, o =>
            {
                if (!((Credentials)credentials).User.PersonalShiftOpen)
                    throw new PaymentActionFailedException("Payment failed: UserPersonalSessionNotOpened");
                var paid = o.PaymentItems.Sum(p => p.Sum);
                if (paid < o.ResultSum)
                    throw new PaymentActionFailedException($"Payments {paid} do not cover the order sum {o.ResultSum}");
                foreach (var payment in o.PaymentItems)
                    payment.Status = PaymentStatus.Processed;
                o.Status = OrderStatus.Closed;
            });
        }

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// Each edit in the session goes through Change separately. If a later edit throws, the
        /// edits before it stay applied and announced, and the rest are never run. iikoFront
        /// submits an edit session as one unit, applying all of its changes or none of them.
        /// </summary>
        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            foreach (var (orderId, edit) in ((EditSession)editSession).Edits)
                Change(GetOrder(orderId), edit);
        }

        public void TryEditCurrentOrder(Action<(IOrder, IOperationService)> edit)
        {
            Guid onScreen;
            lock (_sync)
            {
                if (OrderOnScreen == null)
                    throw new InvalidOperationException("Current screen doesn't support this operation");
                onScreen = OrderOnScreen.Value;
                _orderInEdit = onScreen;
            }
            try
            {
                edit((GetOrder(onScreen), this));
            }
            finally
            {
                lock (_sync) _orderInEdit = null;
            }
        }

        private Order GetOrder(Guid orderId)
        {
            return (Order)TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found");
        }

        private static PaymentItem FindPayment(Order order, IPaymentItem paymentItem)
        {
            return order.PaymentItems.FirstOrDefault(p => p.Id == paymentItem.Id)
                   ?? throw new InvalidOperationException($"Payment {paymentItem.Id} is not in order {order.Number}");
        }

        /// <summary>
        /// Every change goes through here: a closed or deleted order can't be changed (its private
        /// external data aside), an order on the cashier's screen is in use except inside
        /// TryEditCurrentOrder, one open on another terminal is in use, and the change is
        /// announced once made.
        /// </summary>
        private void Change(IOrder orderRef, Action<Order> change, bool allowedWhenClosed = false)
        {
            var order = GetOrder(orderRef.Id);
            lock (_sync)
            {
                if (!allowedWhenClosed && (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted))
                    throw new InvalidOperationException($"Order {order.Number} is {order.Status} and can't be changed");
                if ((OrderOnScreen == order.Id && _orderInEdit != order.Id) || OrderOpenElsewhere == order.Id)
                    throw new EntityAlreadyInUseException(InUseMessage);
                change(order);
            }
            Announce(order);
        }

        private void Announce(Order order)
        {
            _notifier.Schedule(() => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order)));
        }

        #endregion

        #region INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IHandlerList<Guid, BillCheque> BillChequePrinting => new HandlerList(this);

        public IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing => _cafeSessionClosing;

        private class HandlerList : IHandlerList<Guid, BillCheque>
        {
            private readonly InMemoryFront _front;

            public HandlerList(InMemoryFront front)
            {
                _front = front;
            }

            public IDisposable Subscribe(Func<Guid, BillCheque> handler)
            {
                lock (_front._sync) _front._billChequeHandlers.Add(handler);
                return Disposable(() => { lock (_front._sync) _front._billChequeHandlers.Remove(handler); });
            }
        }

        #endregion

        #region ILog and IViewManager

        public void Info(string message) => AddLogLine("INFO", message);

        public void Warn(string message) => AddLogLine("WARN", message);

        public void Error(string message) => AddLogLine("ERROR", message);

        public void Error(string message, Exception exception) => AddLogLine("ERROR", message + exception);

        private void AddLogLine(string level, string message)
        {
            lock (_sync) _logLines.Add((level, message));
            Console.WriteLine($"{level}: {message}");
        }

        public void ShowOkPopup(string title, string message)
        {
            lock (_sync) _popups.Add(message);
            Console.WriteLine($"[Popup {title}] {message}");
        }

        public bool? ShowYesNoCancelPopup(string title, string message)
        {
            (bool? answer, Action whenShown) = (null, null);
            lock (_sync)
            {
                _popups.Add(message);
                if (_popupAnswers.Count > 0)
                    (answer, whenShown) = _popupAnswers.Dequeue();
            }
            Console.WriteLine($"[Popup {title}] {message}\n  answered: {(answer == null ? "Cancel" : answer.Value ? "Yes" : "No")}");
            whenShown?.Invoke();
            return answer;
        }

        #endregion

        private static IDisposable Disposable(Action dispose) => System.Reactive.Disposables.Disposable.Create(dispose);

        private class EditSession : IEditSession
        {
            public List<(Guid, Action<Order>)> Edits { get; } = new List<(Guid, Action<Order>)>();

            public void SetDeliveryDelivered(IDeliveryOrder order)
            {
                Edits.Add((order.Id, o =>
                {
                    var delivery = (DeliveryOrder)o;
                    if (delivery.DeliveryStatus != DeliveryStatus.OnWay)
                        throw new InvalidOperationException("Can deliver only if delivery is OnWay");
                    delivery.DeliveryStatus = DeliveryStatus.Delivered;
                }));
            }

            public void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrder order)
            {
                Edits.Add((order.Id, o => ((DeliveryOrder)o).ActualDeliverTime = actualDeliverTime));
            }
        }
    }

    #region The front's entities

    public class User : IUser
    {
        public string Name { get; set; }
        public string Pin { get; set; }
        public bool PersonalShiftOpen { get; set; }
    }

    public class Credentials : ICredentials
    {
        public Credentials(User user)
        {
            User = user;
        }

        public User User { get; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; } = PaymentStatus.New;
        public PaymentType PaymentType { get; set; }
        public IPaymentType Type => PaymentType;
        public bool IsExternal { get; set; }
        public bool IsPreliminary { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsFiscalizedExternally { get; set; }
    }

    public class OrderType : IOrderType
    {
        public OrderType(string name, OrderServiceTypes orderServiceType)
        {
            Name = name;
            OrderServiceType = orderServiceType;
        }

        public string Name { get; }
        public OrderServiceTypes OrderServiceType { get; }
    }

    public class Client : IClient
    {
        public string Name { get; set; }
        public string Surname { get; set; }
    }

    public class Reserve : IReserve
    {
        public IClient Client { get; set; }
        public IOrder Order { get; set; }
    }

    public class Product : IProduct
    {
        public string Name { get; set; }
        public ProductType Type { get; set; }
    }

    /// <summary>A product line, a modifier or a compound component; its sum is price times amount unless given.</summary>
    public class CookingItem : IOrderModifierItem, IOrderCompoundItemComponent
    {
        public CookingItem(string name, decimal price, decimal amount, decimal? taxPercent, decimal? sum, ProductType type)
        {
            Product = new Product { Name = name, Type = type };
            Price = price;
            Amount = amount;
            TaxPercent = taxPercent;
            ResultSum = sum ?? price * amount;
        }

        public IProduct Product { get; }
        public decimal Price { get; }
        public decimal Amount { get; }
        public decimal? TaxPercent { get; }
        public decimal ResultSum { get; }
    }

    public class ProductItem : CookingItem, IOrderProductItem
    {
        public ProductItem(string name, decimal price, decimal amount, decimal? taxPercent, decimal? sum, ProductType type)
            : base(name, price, amount, taxPercent, sum, type)
        {
        }

        public List<CookingItem> Modifiers { get; } = new List<CookingItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;

        public ProductItem AddModifier(string name, decimal price, decimal amount, decimal? taxPercent = null)
        {
            Modifiers.Add(new CookingItem(name, price, amount, taxPercent, null, ProductType.Modifier));
            return this;
        }
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public decimal Amount { get; set; } = 1;
        public CookingItem Primary { get; set; }
        public CookingItem Secondary { get; set; }
        public List<CookingItem> Modifiers { get; } = new List<CookingItem>();
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Modifiers;
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public IOrderType OrderType { get; set; }
        public bool IsBanquetOrder { get; set; }
        public List<IOrderItem> ItemList { get; } = new List<IOrderItem>();
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        public HashSet<string> PublicExternalDataKeys { get; } = new HashSet<string>();

        public IReadOnlyList<IOrderItem> Items => ItemList.ToList();
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems.ToList();

        /// <summary>The sum of every line: products, their modifiers, compound components and common modifiers.</summary>
        public decimal ResultSum => ItemList.Sum(item => item is ProductItem product
            ? product.ResultSum + product.Modifiers.Sum(m => m.ResultSum)
            : item is CompoundItem compound
                ? (compound.Primary?.ResultSum ?? 0) + (compound.Secondary?.ResultSum ?? 0) + compound.Modifiers.Sum(m => m.ResultSum)
                : 0);

        public ProductItem AddProduct(string name, decimal price, decimal amount = 1, decimal? taxPercent = null,
            decimal? sum = null, ProductType type = ProductType.Dish)
        {
            var item = new ProductItem(name, price, amount, taxPercent, sum, type);
            ItemList.Add(item);
            return item;
        }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; } = Guid.NewGuid();
        public string Email { get; set; }
        public string Phone { get; set; }
        public IClient Client { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
    }

    #endregion
}

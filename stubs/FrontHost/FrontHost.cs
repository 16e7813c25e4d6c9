// Stand-in for iikoFront, which can't be had here: it sets Resto.Front.Api's PluginContext to the
// in-memory services below, creates NewPayPlugin and takes typed commands (see Run) as iikoFront would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class Host : IOperationService, INotificationService
    {
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private readonly Subject<(IOrder, IOperationService, IViewManager)> _beforeDoCheque = new Subject<(IOrder, IOperationService, IViewManager)>();
        private readonly Terminal _terminal = new Terminal();

        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType> { new PaymentType { Name = "Наличные" } };
        public List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> Buttons { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public Order Order { get; private set; }

        public IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;
        public IObservable<(IOrder order, IOperationService os, IViewManager vm)> BeforeDoCheque => _beforeDoCheque;

        public static void Main()
        {
            var host = new Host();
            PluginContext.Operations = host;
            PluginContext.Notifications = host;
            using (new NewPayPlugin())
            {
                Console.WriteLine(host.Run("help"));
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        Console.WriteLine(host.Run(line));
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.Message);
                    }
                }
            }
        }

        public string Run(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case "order":
                    Order = new Order();
                    Order.ItemList.Add(new Item { Name = "Товар", Amount = 1, Cost = decimal.Parse(words[1], CultureInfo.InvariantCulture) });
                    return $"Заказ {Order.Id} на {Order.ResultSum}";
                case "cash":
                    Order.PaymentList.Add(new Payment { Type = PaymentTypes[0], Sum = decimal.Parse(words[1], CultureInfo.InvariantCulture), IsProcessed = true });
                    return $"Оплачено наличными: {words[1]}";
                case "pay":
                    return Pay(words.ElementAtOrDefault(1));
                case "return":
                    var payment = Order.PaymentList.Last(item => item.IsProcessed && item.Type.Processor != null);
                    payment.Type.Processor.ReturnPayment(payment.Sum, Order.Id, payment.Type.Id, Guid.NewGuid(), null, null, null, null, payment);
                    Order.PaymentList.Remove(payment);
                    return $"Возврат NewPay: {payment.Sum}";
                case "menu":
                    return string.Join(Environment.NewLine, Buttons.Select((button, index) => $"{index + 1}. {button.Caption}"));
                case "press":
                    Buttons[int.Parse(words[1]) - 1].Callback((null, null));
                    return "Готово";
                default:
                    return "Команды: order <sum>, cash <sum>, pay [PayWithUi|PaySilently|PaySilentlyWithUi], return, menu, press <n>, quit";
            }
        }

        /// <summary>
        /// The payment screen: a NewPay item for the unpaid rest unless the order has one, paid
        /// silently where the processor allows it; then the cheque.
        /// </summary>
        private string Pay(string payType)
        {
            // Nulls go where iikoFront passes the point of sale, view manager and operation
            // context. The same holds for the nulls given to Pay, PaySilently, ReturnPayment and
            // the menu callbacks below.
            _navigatingToPaymentScreen.OnNext((Order, null, this, null, null));
            var type = PaymentTypes.First(item => item.Processor != null);
            var payment = Order.PaymentList.FirstOrDefault(item => item.Type == type && !item.IsProcessed);
            if (payment == null)
            {
                payment = new Payment { Type = type, Sum = Order.ResultSum - Order.ProcessedPaymentsSum, CustomData = payType == null ? null : $"{{\"PayType\": \"{payType}\"}}" };
                Order.PaymentList.Add(payment);
            }

            if (type.Processor.CanPaySilently(payment.Sum, Order.Id, type.Id, payment))
            {
                type.Processor.PaySilently(payment.Sum, Order, payment, Guid.NewGuid(), null, null, null, payment);
            }
            else
            {
                type.Processor.Pay(payment.Sum, Order, payment, Guid.NewGuid(), null, null, this, null, null, payment);
            }

            payment.IsProcessed = true;
            _beforeDoCheque.OnNext((Order, this, null));
            return $"Оплачено NewPay: {payment.Sum}. Чек напечатан, заказ закрыт.";
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).Processor?.PaymentSystemKey;

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// The host holds one order at a time.
        /// </summary>
        public IOrder GetOrderById(Guid orderId) => Order;

        public void SubmitChanges(ICredentials credentials, IEditSession editSession) => ((EditSession)editSession).Changes.ForEach(change => change());

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        public ITerminal GetHostTerminal() => _terminal;

        public IRestaurant GetHostRestaurant() => _terminal;

        public ICredentials GetCredentials() => _terminal;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            var type = new PaymentType { Name = paymentProcessor.PaymentSystemName, Processor = paymentProcessor };
            PaymentTypes.Add(type);
            return Disposable.Create(() => PaymentTypes.Remove(type));
        }
    }

    public class EditSession : IEditSession
    {
        public List<Action> Changes { get; } = new List<Action>();

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => Changes.Add(() => ((Order)order).PaymentList.Remove((Payment)paymentItem));

        public void AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order) =>
            Changes.Add(() => ((Order)order).PaymentList.Add(new Payment { Sum = sum, Type = (PaymentType)paymentType, CustomData = additionalData.CustomData }));
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public List<Item> ItemList { get; } = new List<Item>();
        public List<Payment> PaymentList { get; } = new List<Payment>();
        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public decimal ResultSum => ItemList.Sum(item => item.Cost);
        public decimal ProcessedPaymentsSum => PaymentList.Where(payment => payment.IsProcessed).Sum(payment => payment.Sum);
    }

    public class Item : IOrderProductItem, IProduct
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Cost { get; set; }
        public IProduct Product => this;
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public IPaymentProcessor Processor { get; set; }
    }

    public class Payment : IPaymentItem, IPaymentDataContext
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool IsPrepay => false;
        public PaymentType Type { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
        public string CustomData { get; set; }
        public string GetCustomData() => CustomData;
        public void SetCustomData(string customData) => CustomData = customData;
    }

    public class Terminal : ITerminal, IRestaurant, ICredentials
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Guid DepartmentId { get; } = Guid.NewGuid();
    }
}

/*
 * Before a cheque is processed (BeforeDoCheque), logs every payment of the order as a
 * Warning-level structured message with the department, terminal, order and payment ids and the
 * sum. Payments of the NewPay type are tagged "[NewPay Payment]"; all others are tagged "[Other
 * Payment]" and also carry their type name. When the terminal has no NewPay payment type, nothing
 * is logged for the order. Any exception is logged as an error and swallowed, so it does not reach
 * the cheque operation.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using JetBrains.Annotations;
using Plugin.App.Extensions;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Handlers.IikoIntegration
{
    [Precreation]
    public class NewPayAnalyticsHandler : IEventsHandler
    {
        [NotNull] private readonly CompositeDisposable _subscription;
        [NotNull] private readonly ILogger _logger;
        [NotNull] private readonly INotificationService _notificationService;

        public NewPayAnalyticsHandler([NotNull] ILogger logger, [NotNull] INotificationService notificationService)
        {
            _logger = logger;
            _notificationService = notificationService;

            _subscription = new CompositeDisposable();

            _subscription.Add(_notificationService.BeforeDoCheque.Subscribe(OnOrderClose));
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }

        /// <summary>
        /// Item1 is the order and Item2 the operation service; the view manager is not used.
        /// </summary>
        private void OnOrderClose((IOrder, IOperationService, IViewManager) arg)
        {
            try
            {
                // A null result skips all logging, including payments of other types; the lookup
                // has already logged the reason.
                var newPayPaymentType = arg.Item2.GetNewPayPaymentType();
                // Terminal and restaurant are read before the null check, so these lookups run
                // even when nothing will be logged.
                var terminal = arg.Item2.GetHostTerminal();
                var restaurant = arg.Item2.GetHostRestaurant();
                if (newPayPaymentType != null)
                {
                    // The two filters split payments by type id, so each payment lands in exactly
                    // one list; for example, one card item and one NewPay item give one line of
                    // each kind.
                    var newPays = arg.Item1.Payments.Where(item => item.Type.Id == newPayPaymentType.Id).ToList();
                    var otherPays = arg.Item1.Payments.Where(item => item.Type.Id != newPayPaymentType.Id).ToList();

                    newPays.ForEach(item =>
                    {
                        // Serilog binds the placeholders to the arguments that follow by position,
                        // so the order of names and values must match.
                        _logger.Warning("[NewPay Payment]" +
                                        " DepartmentId: {DepartmentId}" +
                                        " TerminalId: {TerminalId}" +
                                        " OrderId: {OrderId}" +
                                        " PaymentItemId: {PaymentItemId}" +
                                        " Total: {Total}",
                            restaurant.DepartmentId, terminal.Id, arg.Item1.Id, item.Id, item.Sum);
                    });

                    otherPays.ForEach(item =>
                    {
                        _logger.Warning("[Other Payment]" +
                                        " DepartmentId: {DepartmentId}" +
                                        " TerminalId: {TerminalId}" +
                                        " OrderId: {OrderId}" +
                                        " PaymentItemId: {PaymentItemId}" +
                                        " TypeName: {TypeName}" +
                                        " Total: {Total}",
                            restaurant.DepartmentId, terminal.Id, arg.Item1.Id, item.Id, item.Type.Name, item.Sum);
                    });
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, exception.Message);
            }
        }
    }
}

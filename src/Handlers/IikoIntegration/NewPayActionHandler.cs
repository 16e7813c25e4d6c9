/*
 * Reacts to the NavigatingToPaymentScreen notification. If UiConfig's ShowNewPayActionDialog flag
 * is set, it shows a dialog and hands it an action that adds the NewPay item to the event's order.
 * That action uses the operation service from the event and the credentials given to the handler.
 * Disposing the handler ends the subscription held in its CompositeDisposable.
 */
using System;
using System.Reactive.Disposables;
using JetBrains.Annotations;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Handlers.IikoIntegration
{
    /// <summary>
    /// Subscribes to navigation to the payment screen, where UiConfig may ask to offer the cashier to
    /// pay the order's unpaid rest with NewPay.
    /// </summary>
    [Precreation]
    public class NewPayActionHandler : IEventsHandler
    {
        [NotNull] private readonly CompositeDisposable _subscription;

        [NotNull] private readonly IViewService _viewService;
        [NotNull] private readonly ICredentials _credentials;
        [NotNull] private readonly BaseConfigurationService<UiConfig> _configurationService;
        [NotNull] private readonly ILogger _logger;

        public NewPayActionHandler([NotNull] ILogger logger, INotificationService notificationService, IViewService viewService, ICredentials credentials, BaseConfigurationService<UiConfig> configurationService)
        {
            _logger = logger;
            _viewService = viewService;
            _credentials = credentials;
            _configurationService = configurationService;

            _subscription = new CompositeDisposable();

            _subscription.Add(notificationService.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));
        }

        /// <summary>
        /// Only Item1, the order, and Item3, the operation service, are used; the point of sale,
        /// the view manager and the context are ignored.
        /// </summary>
        private void NavigatingToPaymentScreen(
            (IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) arg)
        {
            try
            {
                // The flag is read on every navigation and is not stored by the handler.
                if (_configurationService.Config.ShowNewPayActionDialog)
                {
                    // Nothing is added at this point: the order and service of this event are
                    // captured in the lambda and are used only when the lambda is invoked.
                    _viewService.ShowNewPayActionDialog(() => arg.Item3.AddNewPayPaymentType(arg.Item1, _credentials));
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and are not rethrown into the navigation.
                _logger.Error(exception, exception.Message);
            }
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }
    }
}

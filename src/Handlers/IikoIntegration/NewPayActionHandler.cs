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
    /// Subscribes to navigation to the payment screen. The handler body is empty, so the injected
    /// view, credentials and config services are not used.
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

            // The subscription lives until Dispose, which unsubscribes it along with the rest of
            // the composite.
            _subscription.Add(notificationService.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));
        }

        private void NavigatingToPaymentScreen(
            (IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) arg)
        {
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }
    }
}

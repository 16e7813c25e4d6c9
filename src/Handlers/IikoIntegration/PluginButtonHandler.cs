/*
 * Adds two buttons to the plugins menu: "NewPay: Настройка отображения" opens the UI configurator
 * dialog, and "NewPay: Настройка" opens the NewPay configurator dialog. Each click passes its own
 * view manager on to the view service. Both registrations share one CompositeDisposable, so
 * disposing the handler removes both buttons. Errors while opening a dialog are logged and
 * swallowed.
 */
using System;
using System.Reactive.Disposables;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Handlers.IikoIntegration
{
    [Precreation]
    public class PluginButtonHandler : IEventsHandler
    {
        [NotNull] private readonly CompositeDisposable _subscription;
        [NotNull] private readonly IOperationService _operationService;

        [NotNull] private readonly IViewService _viewService;
        [NotNull] private readonly ICredentials _credentials;
        [NotNull] private readonly IPurchaseService _purchaseService;
        [NotNull] private readonly ILogger _logger;

        public PluginButtonHandler([NotNull] ILogger logger, [NotNull] IOperationService operationService, [NotNull] IViewService viewService, [NotNull] ICredentials credentials, [NotNull] IPurchaseService purchaseService)
        {
            _logger = logger;
            _operationService = operationService;
            _viewService = viewService;
            _credentials = credentials;
            _purchaseService = purchaseService;

            _subscription = new CompositeDisposable();

            _subscription.Add(
                _operationService.AddButtonToPluginsMenu("NewPay: Настройка отображения", ShowUiConfigurator)
            );

            _subscription.Add(
                _operationService.AddButtonToPluginsMenu("NewPay: Настройка", ShowConfiguration)
            );
        }

        /// <summary>
        /// The tuple is named so the view manager can be read by name; the receipt printer is
        /// discarded.
        /// </summary>
        private void ShowConfiguration((IViewManager viewManager, IReceiptPrinter _) obj)
        {
            try
            {
                // The dialog opens through the view manager of the click that triggered it.
                _viewService.ShowNewPayConfiguratorDialog(obj.viewManager);
            }
            catch (Exception exception)
            {
                // The error is logged and not rethrown, so a failing dialog does not escape the
                // menu handler.
                _logger.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern as ShowConfiguration, but opens the display settings dialog.
        /// </summary>
        private void ShowUiConfigurator((IViewManager viewManager, IReceiptPrinter _) obj)
        {
            try
            {
                _viewService.ShowUiConfiguratorDialog(obj.viewManager);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, exception.Message);
            }
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }
    }
}

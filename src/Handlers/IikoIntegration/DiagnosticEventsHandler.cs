/*
 * Adds a "NewPay: Диагностика" button to the plugins menu that opens a diagnostics dialog filled
 * from the diagnostic service. The button registration is held in a CompositeDisposable, so
 * disposing the handler removes it. Failures while opening the dialog are logged and not rethrown.
 */
using System;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System.Reactive.Disposables;
using Serilog;

namespace Plugin.App.Handlers.IikoIntegration
{
    [Precreation]
    public class DiagnosticEventsHandler : IEventsHandler
    {
        [NotNull] private readonly CompositeDisposable _subscription;
        [NotNull] private readonly IOperationService _operationService;

        [NotNull] private readonly IDiagnosticService _diagnosticService;
        [NotNull] private readonly IDialogService _dialogService;
        [NotNull] private readonly ILogger _logger;

        public DiagnosticEventsHandler([NotNull] ILogger logger, [NotNull] IOperationService operationService, [NotNull] IDiagnosticService diagnosticService, [NotNull] IDialogService dialogService)
        {
            _logger = logger;
            _operationService = operationService;
            _diagnosticService = diagnosticService;
            _dialogService = dialogService;

            _subscription = new CompositeDisposable();

            _subscription.Add(
                _operationService.AddButtonToPluginsMenu("NewPay: Диагностика", ShowDiagnostics)
            );
        }

        private void ShowDiagnostics((IViewManager, IReceiptPrinter) _)
        {
            try
            {
                // GetDiagnosticItems is passed as a delegate and is not called here, so this
                // handler never fetches the items itself.
                _dialogService.ShowDiagnostics("Диагностика подключения NewPay", string.Empty, "Закрыть", _diagnosticService.GetDiagnosticItems);
            }
            catch (Exception exception)
            {
                // Catching here stops an error from leaving the menu callback.
                _logger.Error(exception, exception.Message);
            }
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }
    }
}

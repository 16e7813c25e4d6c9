/*
 * Builds the three rows of the diagnostics dialog: the NewPay payment type, the configured
 * address, and a live GET to that address. The address is read from the shared config on each
 * call, so a newly saved one is checked. The network check runs synchronously. Any exception from
 * it, including one caused by a null or malformed address, becomes the third row's text instead of
 * escaping.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Dialogs.Diagnostics.Models;
using Resto.Front.Api;

namespace Plugin.App.Services
{
    /// <summary>
    /// The NewPay connection check: the payment type, the server's address and its answer.
    /// </summary>
    public class DiagnosticService : IDiagnosticService
    {
        private readonly IOperationService _operationService;
        private readonly BaseConfigurationService<NewPayConfig> _configurationService;

        public DiagnosticService(IOperationService operationService, BaseConfigurationService<NewPayConfig> configurationService)
        {
            _operationService = operationService;
            _configurationService = configurationService;
        }

        public IEnumerable<DiagnosticItem> GetDiagnosticItems()
        {
            var paymentType = _operationService.GetNewPayPaymentType();
            var address = _configurationService.Config.Address;
            string error = null;
            try
            {
                using (var client = new WebClient())
                {
                    // Only whether the request succeeds matters: the body is thrown away, and an
                    // HTTP error status also throws a WebException and fails the row.
                    client.DownloadString(address);
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }

            // A missing type or address still yields all three rows; the third then holds the
            // request's exception message.
            return new[]
            {
                new DiagnosticItem { Name = "Тип оплаты NewPay", Result = paymentType?.Name ?? "Не найден", IsOk = paymentType != null },
                new DiagnosticItem { Name = "Адрес сервера NewPay", Result = address ?? "Не задан", IsOk = !string.IsNullOrWhiteSpace(address) },
                new DiagnosticItem { Name = "Ответ сервера NewPay", Result = error ?? "Сервер отвечает", IsOk = error == null }
            };
        }
    }
}

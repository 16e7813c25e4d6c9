/*
 * Implements the front's payment processor for NewPay under the key "new_pay_key". Pay creates a
 * sale through the purchase service, shows a wait dialog, and saves the pay link and sale token as
 * JSON custom data in the payment context. Silent payments read that data back: with no data or a
 * UI pay type they fall back to Pay, and with PaySilently they create a sale if needed and then
 * poll its status. ReturnPayment cancels the stored sale. Pay, PaySilently, ReturnPayment and
 * CanPaySilently log and rethrow cancelled and failed payment exceptions, and turn any other
 * exception into a failed one.
 */
using System;
using System.Threading;
using Autofac;
using PluginContext = Plugin.Sdk.Wpf.PluginContext;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Handlers.PymentProcessors
{
    [Precreation]
    public sealed class NewPayPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// GetNewPayPaymentType matches this value against each payment type's system key to find
        /// this processor's type.
        /// </summary>
        public const string NewPayPaymentSystemKey = "new_pay_key";
        public const string NewPayPaymentSystemName = "NewPay";
        private readonly ILogger _logger;
        private readonly IViewService _viewService;
        private readonly IOperationService _operationService;

        public NewPayPaymentProcessor(ILogger logger, IViewService viewService, IOperationService operationService)
        {
            _logger = logger;
            _viewService = viewService;
            _operationService = operationService;
        }

        public string PaymentSystemKey => NewPayPaymentSystemKey;
        public string PaymentSystemName => NewPayPaymentSystemName;
        /// <summary>
        /// Resolved from the plugin container on every read, including each poll in PaySilently.
        /// </summary>
        public IPurchaseService PurchaseService => PluginContext.Container.Resolve<IPurchaseService>();

        /// <summary>
        /// Creates the sale first, so a failed creation throws before any dialog opens. Success is
        /// checked again after the wait dialog returns, on the same object the dialog received. On
        /// success, the pay link and sale token are saved in the context, where ReturnPayment and
        /// the silent calls read them.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var paymentData = CreateAndGetPayData(sum, order);
                _viewService.ShowWaitPaymentDialog(PurchaseService, paymentData);
                if (!paymentData.Success)
                {
                    throw new PaymentActionFailedException(paymentData.ErrorMessage);
                }

                SetCustomData(context, new NewPayCustomData { PayLink = paymentData.PayLink, SaleToken = paymentData.SaleToken });
            }
            catch (PaymentActionCancelledException canceledException)
            {
                _logger.Information(canceledException.Message);
                throw;
            }
            catch (PaymentActionFailedException failedException)
            {
                _logger.Information(failedException.Message);
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged at error level and becomes a failed payment action
                // carrying the original message.
                _logger.Error(exception, exception.Message);
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        /// <summary>
        /// Chooses by the stored pay type: no custom data, PayWithUi or PaySilentlyWithUi all go
        /// through Pay with a null view manager, while PaySilently polls without any dialog.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            try
            {
                var customData = GetCustomData(context);
                if (customData == null || customData.PayType == PayType.PayWithUi)
                {
                    Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, _operationService, printer, null, context);
                    return;
                }

                if (customData.PayType == PayType.PaySilentlyWithUi)
                {
                    Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, _operationService, printer, null, context);
                    return;
                }

                if (customData.PayType == PayType.PaySilently)
                {
                    // An existing token is reused, so a retry after a timeout polls the same sale
                    // instead of creating a new one.
                    if (string.IsNullOrWhiteSpace(customData.SaleToken))
                    {
                        var paymentData = CreateAndGetPayData(sum, order);
                        customData.SaleToken = paymentData.SaleToken;
                        customData.PayLink = paymentData.PayLink;
                        SetCustomData(context, customData);
                    }

                    // Polls every 2 seconds until the settings' PayTimeout runs out. NoConnection and
                    // NotPaid keep it waiting until then.
                    var payStatus = PayStatus.NotPaid;
                    // PayTimeout is read once per call and added to the current time. Worked
                    // example: a 10-second timeout allows polls at about 2, 4, 6, 8 and 10
                    // seconds; if none of them returned Paid, the deadline check after the fifth
                    // poll throws.
                    var deadline = DateTime.Now + PluginContext.Container.Resolve<BaseConfigurationService<NewPayConfig>>().Config.PayTimeout;
                    while (payStatus != PayStatus.Paid)
                    {
                        // A Cancelled poll is seen at the top of the next iteration, ahead of the
                        // deadline check, and ends the loop without another sleep.
                        if (payStatus == PayStatus.Cancelled)
                        {
                            throw new PaymentActionFailedException("Операция была отменена.");
                        }

                        if (DateTime.Now > deadline)
                        {
                            throw new PaymentActionFailedException("Время ожидания оплаты истекло.");
                        }

                        // The sleep comes before the first poll, so the earliest status is read
                        // about two seconds after entry; the calling thread stays blocked for the
                        // whole wait.
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                        payStatus = PurchaseService.IsPaid(customData.SaleToken);
                    }

                    // A fresh token was written as soon as its sale was created, so a failed poll
                    // leaves it for the next call.
                    SetCustomData(context, customData);
                }
            }
            catch (PaymentActionCancelledException canceledException)
            {
                _logger.Information(canceledException.Message);
                throw;
            }
            catch (PaymentActionFailedException failedException)
            {
                _logger.Information(failedException.Message);
                throw;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, exception.Message);
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        /// <summary>
        /// Cancels the sale named by the stored sale token; the sum and the ids are not used. If
        /// the context holds no custom data, the resulting exception falls into the general catch
        /// and comes back as a failed payment action.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var customData = GetCustomData(context);
                var paymentData = PurchaseService.CancelPay(customData.SaleToken);
                if (!paymentData.Success)
                {
                    throw new PaymentActionFailedException(paymentData.ErrorMessage);
                }
            }
            catch (PaymentActionCancelledException canceledException)
            {
                _logger.Information(canceledException.Message);
                throw;
            }
            catch (PaymentActionFailedException failedException)
            {
                _logger.Information(failedException.Message);
                throw;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, exception.Message);
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        /// <summary>
        /// Returns true only for the stored pay types PaySilently and PaySilentlyWithUi. An empty
        /// context or PayWithUi gives false.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            try
            {
                var customData = GetCustomData(context);
                if (customData == null)
                {
                    return false;
                }

                if (customData.PayType == PayType.PayWithUi)
                {
                    return false;
                }

                return true;
            }
            catch (PaymentActionCancelledException canceledException)
            {
                _logger.Information(canceledException.Message);
                throw;
            }
            catch (PaymentActionFailedException failedException)
            {
                _logger.Information(failedException.Message);
                throw;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, exception.Message);
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returns false for every payment item.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Passes the sum and the order's items, and throws on an unsuccessful result, so callers
        /// only get data with Success set.
        /// </summary>
        private NewPayPaymentData CreateAndGetPayData(decimal sum, IOrder order)
        {
            var paymentData = PurchaseService.CreateAndGetPayData(sum, order.Items);
            if (!paymentData.Success)
            {
                throw new PaymentActionFailedException(paymentData.ErrorMessage);
            }

            return paymentData;
        }

        /// <summary>
        /// Missing or whitespace-only data counts as none and gives null; otherwise the trimmed
        /// JSON is logged at Information level and then deserialized.
        /// </summary>
        private NewPayCustomData GetCustomData(IPaymentDataContext context)
        {
            var customData = context.GetCustomData()?.Trim();
            if (string.IsNullOrWhiteSpace(customData))
            {
                return null;
            }

            _logger.Information("CustomData: " + customData);

            return customData.GetObjectFromJson<NewPayCustomData>();
        }

        /// <summary>
        /// Serializes the whole object, so each save writes all of its fields together.
        /// </summary>
        private void SetCustomData(IPaymentDataContext context, NewPayCustomData customData)
        {
            context.SetCustomData(customData.ToJson());
        }
    }
}

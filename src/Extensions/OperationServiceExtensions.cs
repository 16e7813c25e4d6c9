/*
 * Finds the terminal's payment type whose payment system key equals the NewPay key, and puts an
 * order's unpaid rest onto that type. A failed lookup is logged and yields null, and
 * AddNewPayPaymentType then changes nothing. Adding runs as a single edit session: stale payment
 * items are deleted, one item for the remainder is added, and both changes are submitted together
 * under the given credentials.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Serilog;
using static Plugin.App.Handlers.PymentProcessors.NewPayPaymentProcessor;

namespace Plugin.App.Extensions
{
    public static class OperationServiceExtensions
    {
        [CanBeNull]
        public static IPaymentType GetNewPayPaymentType(this IOperationService operationService)
        {
            // A null service falls back to PluginContext.Operations, so the extension can also be
            // called on a null reference.
            operationService = operationService ?? PluginContext.Operations;

            try
            {
                // First throws when no type matches, and the catch turns that into a logged error
                // and a null result; with several matches, the first in the list wins.
                return operationService.GetPaymentTypes().First(i => operationService.GetPaymentSystemKey(i) == NewPayPaymentSystemKey);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Не удалось получить тип оплаты {TypeName}: {ErrorMessage}", NewPayPaymentSystemKey, exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Re-reads the order by id before editing it. Worked example: ResultSum 1000 and
        /// ProcessedPaymentsSum 300 give one new item of 700, after earlier non-prepay items of
        /// this type or with sum 0 are deleted in the same session.
        /// </summary>
        public static void AddNewPayPaymentType(this IOperationService operationService, IOrder order, ICredentials credentials)
        {
            // A missing payment type is already logged, and nothing is added.
            var paymentType = GetNewPayPaymentType(operationService);
            if (paymentType == null)
            {
                return;
            }

            var additionalData = new ExternalPaymentItemAdditionalData { CustomData = null };

            // Создаем сессию редактирования
            var session = operationService.CreateEditSession();

            // Получаем заказ
            order = operationService.GetOrderById(order.Id);

            // Удаляем не предварительные платежи с типом оплаты и нулевым балансом
            order.Payments.Where(payment => !payment.IsPrepay).Where(payment => payment.Type.Id == paymentType.Id || payment.Sum == 0).ToList().ForEach(payment => session.DeletePaymentItem(payment, order));

            // Считаем сумму без учета предварительных платежей
            var total = order.ResultSum - order.ProcessedPaymentsSum;

            // Добавляем тип оплаты
            session.AddPaymentItem(total, additionalData, paymentType, order);

            // Проводим операцию
            operationService.SubmitChanges(credentials, session);
        }
    }
}

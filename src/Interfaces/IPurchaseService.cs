using System.Collections.Generic;
using Plugin.App.Enums;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    public interface IPurchaseService
    {
        void CancelPay();
        /// <summary>
        /// Returns a result with Success and ErrorMessage; callers turn a failure into an exception
        /// themselves.
        /// </summary>
        NewPayPaymentData CancelPay(string saleToken);
        NewPayPaymentData CreateAndGetPayData(decimal cost, IReadOnlyCollection<IOrderRootItem> items);
        /// <summary>
        /// The silent payment loop calls this every 2 seconds until it returns Paid or Cancelled,
        /// or the settings' PayTimeout runs out.
        /// </summary>
        PayStatus IsPaid(string saleToken, bool force = false);
    }
}

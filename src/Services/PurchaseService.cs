/*
 * Wraps the NewPay HTTP API: create a sale from the order's product items, poll its status, and
 * cancel it. All calls go through Request, which builds the URL from the shared config's address
 * each time. Creating and cancelling turn any failure into a NewPayPaymentData with Success false
 * and the message. IsPaid maps only a missing connection to NoConnection and lets other errors
 * throw. The token of the last created sale is kept, so the parameterless CancelPay can cancel it
 * without being given one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Services
{
    /// <summary>
    /// Talks to the NewPay server at the address that NewPayConfig holds at each call.
    /// </summary>
    public class PurchaseService : IPurchaseService
    {
        private readonly BaseConfigurationService<NewPayConfig> _configurationService;
        /// <summary>
        /// Only the latest successful sale; a later create overwrites it, and a failed create
        /// leaves the previous token in place.
        /// </summary>
        private string _saleToken;

        public PurchaseService(BaseConfigurationService<NewPayConfig> configurationService)
        {
            _configurationService = configurationService;
        }

        public void CancelPay()
        {
            // Before any successful sale there is nothing to cancel; the result of the cancel is
            // discarded.
            if (_saleToken != null)
            {
                CancelPay(_saleToken);
            }
        }

        public NewPayPaymentData CancelPay(string saleToken)
        {
            try
            {
                // A non-null body makes Request POST rather than GET.
                Request($"sales/{saleToken}/cancel", "{}");
                return new NewPayPaymentData { Success = true, SaleToken = saleToken };
            }
            catch (Exception exception)
            {
                return new NewPayPaymentData { ErrorMessage = exception.Message };
            }
        }

        public NewPayPaymentData CreateAndGetPayData(decimal cost, IReadOnlyCollection<IOrderRootItem> items)
        {
            try
            {
                // Only product items are sent; other root items are left out. The sale's sum is
                // sent separately as cost, so it need not equal the sum of the lines. The
                // lowercase anonymous names become the JSON field names.
                var lines = items.OfType<IOrderProductItem>().Select(item => new { name = item.Product.Name, amount = item.Amount, sum = item.Cost });
                // The answer's saleToken and payLink fill the model through Newtonsoft's
                // case-insensitive matching. Success is not part of the answer, so it is set
                // below.
                var paymentData = Request("sales", new { sum = cost, items = lines }.ToJson()).GetObjectFromJson<NewPayPaymentData>();
                paymentData.Success = true;
                _saleToken = paymentData.SaleToken;
                return paymentData;
            }
            catch (Exception exception)
            {
                return new NewPayPaymentData { ErrorMessage = exception.Message };
            }
        }

        public PayStatus IsPaid(string saleToken, bool force = false)
        {
            try
            {
                // bool.ToString gives "True" or "False", lowered here to "true" or "false". The
                // answer's status string is converted to PayStatus by name. An error answer
                // arrives from Request as an InvalidOperationException and is not caught here.
                return Request($"sales/{saleToken}?force={force.ToString().ToLower()}", null).GetObjectFromJson<JObject>()["status"].ToObject<PayStatus>();
            }
            catch (WebException)
            {
                // Only a WebException without a response reaches here, meaning no answer at all;
                // Request rethrows those with a response as another type.
                return PayStatus.NoConnection;
            }
        }

        /// <summary>
        /// GET without a body, else POST of the JSON body. An error answer throws with the server's
        /// error; no answer at all throws the WebException.
        /// </summary>
        private string Request(string path, string body)
        {
            var address = _configurationService.Config.Address.TrimEnd('/') + "/" + path;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                try
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return body == null ? client.DownloadString(address) : client.UploadString(address, body);
                }
                catch (WebException exception) when (exception.Response != null)
                {
                    using (var reader = new StreamReader(exception.Response.GetResponseStream()))
                    {
                        // Expects a JSON error body with an "error" field. A body that is not
                        // JSON, or has no such field, throws a different exception instead.
                        throw new InvalidOperationException(reader.ReadToEnd().GetObjectFromJson<JObject>()["error"].ToString());
                    }
                }
            }
        }
    }
}

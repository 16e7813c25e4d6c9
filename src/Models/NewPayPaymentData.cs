namespace Plugin.App.Models
{
    /// <summary>
    /// The result of a NewPay call: the sale's token and link, or the error.
    /// </summary>
    public class NewPayPaymentData
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string PayLink { get; set; }
        public string SaleToken { get; set; }
    }
}

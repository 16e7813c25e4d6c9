namespace Plugin.App.Models
{
    public class UiConfig
    {
        /// <summary>
        /// Whether the payment screen offers to pay the order with NewPay.
        /// </summary>
        public bool ShowNewPayActionDialog { get; set; }
    }
}

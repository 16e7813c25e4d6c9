using Plugin.App.Enums;

namespace Plugin.App.Models
{
    /// <summary>
    /// The JSON kept in a NewPay payment's custom data.
    /// </summary>
    public class NewPayCustomData
    {
        public PayType PayType { get; set; }
        public string SaleToken { get; set; }
        public string PayLink { get; set; }
    }
}

namespace Plugin.App.Models
{
    public class NewPayConfig
    {
        /// <summary>
        /// The NewPay server's address, such as http://localhost:5085/.
        /// </summary>
        public string Address { get; set; }
    }
}

using System;

namespace Plugin.App.Models
{
    public class NewPayConfig
    {
        /// <summary>
        /// The NewPay server's address, such as http://localhost:5085/.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// How long a silent payment waits for the guest.
        /// </summary>
        public TimeSpan PayTimeout { get; set; } = TimeSpan.FromMinutes(5);
    }
}

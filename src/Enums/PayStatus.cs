/*
 * The statuses a NewPay sale can have when it is polled by its sale token.
 */
namespace Plugin.App.Enums
{
    public enum PayStatus
    {
        NoConnection,
        Cancelled,
        NotPaid,
        Paid
    }
}

/*
 * Lists the states a guest QR view can be in: waiting, paid or cancelled.
 */
namespace Plugin.App.Enums
{
    public enum GuestQrViewState
    {
        Wait,
        Paid,
        Cancel
    }
}

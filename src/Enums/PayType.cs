/*
 * Payment modes read from custom data that choose between a dialog and silent polling.
 */
namespace Plugin.App.Enums
{
    public enum PayType
    {
        PayWithUi,
        PaySilently,
        PaySilentlyWithUi
    }
}

/*
 * Covers the plugin's dialogs: the guest QR display, the two settings dialogs, waiting for a
 * payment, and the offer to pay with NewPay, which receives the action that adds the payment.
 */
using System;
using Plugin.App.Models;
using Plugin.App.Wpf.ViewModels.Configs;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
    public interface IViewService
    {
        GuestQrViewModel ShowGuestQr(string qrCodeString);
        void ShowNewPayConfiguratorDialog(IViewManager viewManager);
        void ShowUiConfiguratorDialog(IViewManager viewManager);
        void ShowWaitPaymentDialog(IPurchaseService purchaseService, NewPayPaymentData paymentData);

        void ShowNewPayActionDialog(Action action);
    }
}

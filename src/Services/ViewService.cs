/*
 * Opens the plugin's WPF windows, each on a new STA thread through StaThread.Run, and blocks the
 * caller until the dialog is done. The guest QR window is the exception: it keeps running on its
 * own dispatcher thread after ShowGuestQr returns. ShowWaitPaymentDialog ties the two windows
 * together. It opens the guest's QR window, then a modal cashier window that polls the sale every
 * two seconds. On closing, the cashier window writes the outcome into paymentData and moves the QR
 * view model out of Wait, which closes the guest window. The configurator dialogs edit copies of
 * the shared settings and replace them only on Save.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Wpf.ViewModels.Configs;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using QRCoder;
using Resto.Front.Api.UI;

namespace Plugin.App.Services
{
    /// <summary>
    /// Shows the plugin's WPF dialogs, each on an STA thread of its own.
    /// </summary>
    public class ViewService : IViewService
    {
        private readonly BaseConfigurationService<NewPayConfig> _newPayConfigurationService;
        private readonly BaseConfigurationService<UiConfig> _uiConfigurationService;

        public ViewService(BaseConfigurationService<NewPayConfig> newPayConfigurationService, BaseConfigurationService<UiConfig> uiConfigurationService)
        {
            _newPayConfigurationService = newPayConfigurationService;
            _uiConfigurationService = uiConfigurationService;
        }

        /// <summary>
        /// Returns once the window is shown; the window closes when the state leaves Wait.
        /// </summary>
        public GuestQrViewModel ShowGuestQr(string qrCodeString)
        {
            var viewModel = new GuestQrViewModel { QrCodeString = qrCodeString };
            StaThread.Run(() =>
            {
                var window = new GuestQrWindow { DataContext = viewModel };
                window.InitializeComponent();
                // QrImage exists only after InitializeComponent; the code uses error correction
                // level M at 10 pixels per module.
                window.QrImage.Source = new XamlQRCode(new QRCodeGenerator().CreateQrCode(qrCodeString, QRCodeGenerator.ECCLevel.M)).GetGraphic(10);
                // Any property change closes the window; State is the only property that raises
                // it. The event fires on the cashier window's thread, so the close is posted to
                // this window's dispatcher.
                viewModel.PropertyChanged += (sender, args) => window.Dispatcher.BeginInvoke((Action)window.Close);
                // Ends the Dispatcher.Run that keepDispatcher started, so the thread can finish.
                window.Closed += (sender, args) => window.Dispatcher.InvokeShutdown();
                // Show, not ShowDialog, so the action returns and the caller is released while the
                // dispatcher keeps the window alive.
                window.Show();
            }, true);
            return viewModel;
        }

        public void ShowNewPayConfiguratorDialog(IViewManager viewManager)
        {
            EditConfig(_newPayConfigurationService, () => new NewPayConfigWindow());
        }

        public void ShowUiConfiguratorDialog(IViewManager viewManager)
        {
            EditConfig(_uiConfigurationService, () => new UiConfigWindow());
        }

        public void ShowWaitPaymentDialog(IPurchaseService purchaseService, NewPayPaymentData paymentData)
        {
            // The guest window stays open on its own thread while the modal cashier window below
            // runs on a second one.
            var viewModel = ShowGuestQr(paymentData.PayLink);
            StaThread.Run(() =>
            {
                // Shared by the timer and the Closing handler. It starts as NotPaid, so closing
                // before the first tick counts as a cashier cancel.
                var status = PayStatus.NotPaid;
                var window = new WaitPaymentWindow { DataContext = viewModel };
                window.InitializeComponent();
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (sender, args) =>
                {
                    // The request runs on this window's thread and blocks it until it finishes.
                    // NoConnection or NotPaid leaves the window open until the next tick.
                    status = purchaseService.IsPaid(paymentData.SaleToken);
                    if (status == PayStatus.Paid || status == PayStatus.Cancelled)
                    {
                        window.Close();
                    }
                };
                // The cancel button and the window's own close both end here.
                window.Closing += (sender, args) =>
                {
                    // Stops polling so no tick runs after the window closes.
                    timer.Stop();
                    // Success depends only on the last poll: for example, Paid on the tick before
                    // closing gives true, and anything else gives false.
                    paymentData.Success = status == PayStatus.Paid;
                    // The server already reports the sale as cancelled, so no cancel request is
                    // sent.
                    if (status == PayStatus.Cancelled)
                    {
                        paymentData.ErrorMessage = "Операция была отменена.";
                    }
                    else if (!paymentData.Success)
                    {
                        // The parameterless overload cancels the sale this purchaseService created
                        // last, not necessarily paymentData.SaleToken.
                        purchaseService.CancelPay();
                        paymentData.ErrorMessage = "Оплата отменена кассиром.";
                    }

                    // This change closes the guest window through the handler in ShowGuestQr.
                    viewModel.State = paymentData.Success ? GuestQrViewState.Paid : GuestQrViewState.Cancel;
                };
                timer.Start();
                // Blocks this thread until the window closes, so the caller sees paymentData only
                // after the outcome is written.
                window.ShowDialog();
            });
        }

        public void ShowNewPayActionDialog(Action action)
        {
            var yes = false;
            // The answer is written on the STA thread and read only after Run has returned; any
            // answer other than Yes skips the action.
            StaThread.Run(() => yes = MessageBox.Show("Оплатить заказ через NewPay?", "NewPay", MessageBoxButton.YesNo) == MessageBoxResult.Yes);
            if (yes)
            {
                action();
            }
        }

        /// <summary>
        /// Edits a copy of the settings in the window that createWindow gives; Save keeps the copy and
        /// writes it to the settings file. No WPF type stands in the signature, for where WPF is missing.
        /// </summary>
        private static void EditConfig<TConfig>(BaseConfigurationService<TConfig> configurationService, Func<object> createWindow) where TConfig : new()
        {
            StaThread.Run(() =>
            {
                // A JSON round trip gives a separate copy, so closing without Save leaves the
                // shared Config unchanged.
                var config = configurationService.Config.ToJson().GetObjectFromJson<TConfig>();
                // Each window must contain a Button named SaveButton; setting DialogResult to true
                // closes the modal dialog.
                var window = (Window)createWindow();
                window.DataContext = config;
                ((IComponentConnector)window).InitializeComponent();
                ((Button)window.FindName("SaveButton")).Click += (sender, args) => window.DialogResult = true;
                // Only Save gives true; closing the window any other way gives false.
                if (window.ShowDialog() == true)
                {
                    // Replaces the shared object, so services that read Config on each call pick
                    // up the new values at once.
                    configurationService.Config = config;
                    configurationService.Save();
                }
            });
        }
    }
}

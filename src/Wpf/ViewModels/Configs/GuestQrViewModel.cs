using System.ComponentModel;
using Plugin.App.Enums;

namespace Plugin.App.Wpf.ViewModels.Configs
{
    /// <summary>
    /// The guest's QR window: the text of the QR code and the state of the payment.
    /// </summary>
    public class GuestQrViewModel : INotifyPropertyChanged
    {
        private GuestQrViewState _state;

        public event PropertyChangedEventHandler PropertyChanged;

        public string QrCodeString { get; set; }

        public GuestQrViewState State
        {
            get => _state;
            set
            {
                _state = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
            }
        }
    }
}

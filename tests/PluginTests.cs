using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using FrontHost;
using NewPayServer;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Handlers.PymentProcessors;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api.Exceptions;
using Xunit;
using FrontContext = Resto.Front.Api.PluginContext;
using PluginContext = Plugin.Sdk.Wpf.PluginContext;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.App.Tests
{
    /// <summary>
    /// Each test starts NewPayPlugin on the stand-in host's services, as FrontHost does, with the
    /// NewPay stand-in on a free port written into NewPayConfig.json.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The config is written here and the plugin's log is read from here, next to the plugin
        /// assembly.
        /// </summary>
        private static readonly string PluginFolder = Path.GetDirectoryName(typeof(NewPayPlugin).Assembly.Location);
        private readonly Host _host = new Host();
        private readonly Server _server;
        private readonly string _address;
        private readonly NewPayPlugin _plugin;

        /// <summary>
        /// The order matters. The config file and both front services are set before the plugin is
        /// constructed, because the first test finds the buttons and the payment type already
        /// registered right after construction.
        /// </summary>
        public PluginTests()
        {
            var port = FreePort();
            _address = $"http://localhost:{port}/";
            _server = new Server(port);
            File.WriteAllText(Path.Combine(PluginFolder, "NewPayConfig.json"), new NewPayConfig { Address = _address }.ToJson());
            FrontContext.Operations = _host;
            FrontContext.Notifications = _host;
            _plugin = new NewPayPlugin();
        }

        /// <summary>
        /// The plugin is disposed before the server it talks to. Some tests have already disposed
        /// one or both of them.
        /// </summary>
        public void Dispose()
        {
            _plugin.Dispose();
            _server.Dispose();
        }

        [Fact]
        public void Start_AddsButtonsAndRegistersPaymentSystem_DisposeRemovesThem()
        {
            // The expected captions are in the order the host holds the buttons.
            Assert.Equal(new[] { "NewPay: Диагностика", "NewPay: Настройка отображения", "NewPay: Настройка" }, _host.Buttons.Select(button => button.Caption));
            Assert.Equal("NewPay", _host.GetNewPayPaymentType().Name);

            // Disposing the plugin must undo both registrations: the menu buttons and the NewPay
            // payment system.
            _plugin.Dispose();

            Assert.Empty(_host.Buttons);
            Assert.Null(_host.GetNewPayPaymentType());
        }

        /// <summary>
        /// Only the two silent pay types allow silent payment. Null custom data gives false, like
        /// PayWithUi does.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("{\"PayType\": \"PayWithUi\"}", false)]
        [InlineData("{\"PayType\": \"PaySilently\"}", true)]
        [InlineData("{\"PayType\": \"PaySilentlyWithUi\"}", true)]
        public void CanPaySilently_FollowsStoredPayType(string customData, bool expected)
        {
            // This resolves from the SDK's container (PluginContext here is the Plugin.Sdk.Wpf
            // alias), not from the front's PluginContext.
            var processor = PluginContext.Container.Resolve<NewPayPaymentProcessor>();

            Assert.Equal(expected, processor.CanPaySilently(350, null, Guid.Empty, new Payment { CustomData = customData }));
        }

        [Fact]
        public async Task SilentPayment_PaidByLink_LogsChequeAndIsReturned()
        {
            var payment = StartSilentPayment(out var token);
            Post($"pay/{token}");

            Assert.Equal("Оплачено NewPay: 250. Чек напечатан, заказ закрыт.", await payment);
            var order = _host.Order;
            // The NewPay item is the last payment on the order. Its CustomData is JSON whose
            // SaleToken must match the server's sale.
            var newPay = order.PaymentList.Last();
            Assert.Equal(token, newPay.CustomData.GetObjectFromJson<NewPayCustomData>().SaleToken);

            // Returning the payment must cancel the sale on the server.
            _host.Run("return");
            Assert.Equal("Cancelled", _server.Sales[token]);

            _plugin.Dispose();
            var log = File.ReadAllText(Path.Combine(PluginFolder, "Plugin.App.log"));
            // Each item gets its own log line. The NewPay one carries department, terminal, order
            // and item ids and Total 250, and the cash one carries TypeName and Total 100.
            Assert.Contains($"[NewPay Payment] DepartmentId: \"{_host.GetHostRestaurant().DepartmentId}\" TerminalId: \"{_host.GetHostTerminal().Id}\" OrderId: \"{order.Id}\" PaymentItemId: \"{newPay.Id}\" Total: 250", log);
            Assert.Contains($"OrderId: \"{order.Id}\" PaymentItemId: \"{order.PaymentList[0].Id}\" TypeName: Наличные Total: 100", log);
        }

        [Fact]
        public async Task SilentPayment_CancelledOnServer_Fails()
        {
            var payment = StartSilentPayment(out var token);
            Post($"sales/{token}/cancel");

            // A sale cancelled on the server must end the pay call with this exception and
            // message, not a timeout.
            var exception = await Assert.ThrowsAsync<PaymentActionFailedException>(() => payment);
            Assert.Equal("Операция была отменена.", exception.Message);
        }

        [Fact]
        public void SilentPayment_NeverPaid_FailsAtTimeLimit()
        {
            // A one-second limit on the resolved config makes the wait for a never-paid sale end
            // quickly.
            PluginContext.Container.Resolve<BaseConfigurationService<NewPayConfig>>().Config.PayTimeout = TimeSpan.FromSeconds(1);
            var payment = StartSilentPayment(out _);

            // Task.Wait wraps the plugin's failure in an AggregateException. The 20 seconds only
            // bound the test if the payment hangs.
            var exception = Assert.Throws<AggregateException>(() => payment.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("Время ожидания оплаты истекло.", exception.InnerException.Message);
        }

        [Fact]
        public void Return_WithoutStoredData_Fails()
        {
            _host.Run("order 350");
            // This adds a processed 350 item of the last payment type with no CustomData, so the
            // return has no stored sale token.
            _host.Order.PaymentList.Add(new Payment { Type = _host.PaymentTypes.Last(), Sum = 350, IsProcessed = true });

            Assert.Throws<PaymentActionFailedException>(() => _host.Run("return"));
        }

        [Fact]
        public void AddNewPayPaymentType_LeavesOneItemForUnpaidRest()
        {
            _host.Run("order 350");
            _host.Run("cash 100");

            // Calling it twice must not add a second item. The single NewPay item gets the unpaid
            // rest, 350 - 100 = 250.
            _host.AddNewPayPaymentType(_host.Order, _host.GetCredentials());
            _host.AddNewPayPaymentType(_host.Order, _host.GetCredentials());

            Assert.Equal(new[] { 100m, 250m }, _host.Order.PaymentList.Select(payment => payment.Sum));
            Assert.Equal("NewPay", _host.Order.PaymentList[1].Type.Name);
        }

        [Fact]
        public void Diagnostics_ReportTypeAddressAndAnswer()
        {
            var diagnosticService = PluginContext.Container.Resolve<IDiagnosticService>();
            // With a valid address and the server running, all diagnostic items report ok.
            Assert.All(diagnosticService.GetDiagnosticItems(), item => Assert.True(item.IsOk));

            PluginContext.Container.Resolve<BaseConfigurationService<NewPayConfig>>().Config.Address = null;
            // Without an address, three items are expected: the first stays ok, the other two
            // fail.
            Assert.Equal(new[] { true, false, false }, diagnosticService.GetDiagnosticItems().Select(item => item.IsOk));
        }

        [Fact]
        public void PurchaseService_GivesServerErrorsAndNoConnection()
        {
            var purchaseService = PluginContext.Container.Resolve<IPurchaseService>();
            // A zero sum is refused with an error message in the result rather than an exception.
            var sale = purchaseService.CreateAndGetPayData(0, new Order().Items);
            Assert.False(sale.Success);
            Assert.Equal("Сумма продажи должна быть больше нуля.", sale.ErrorMessage);

            // With the server gone, IsPaid must report NoConnection and creating a sale must fail,
            // both without throwing.
            _server.Dispose();
            Assert.Equal(PayStatus.NoConnection, purchaseService.IsPaid("token"));
            Assert.False(purchaseService.CreateAndGetPayData(350, new Order().Items).Success);
        }

        /// <summary>
        /// The pay command runs on a pool thread because it returns only when the payment ends. The
        /// caller waits up to 10 seconds for the server to hold a sale, and Single then requires
        /// exactly one sale.
        /// </summary>
        private Task<string> StartSilentPayment(out string token)
        {
            _host.Run("order 350");
            _host.Run("cash 100");
            var payment = Task.Run(() => _host.Run("pay PaySilently"));
            SpinWait.SpinUntil(() => !_server.Sales.IsEmpty, TimeSpan.FromSeconds(10));
            token = _server.Sales.Keys.Single();
            return payment;
        }

        private void Post(string path)
        {
            using (var client = new WebClient())
            {
                client.UploadString(_address + path, "");
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port. The listener is stopped so
        /// the server can bind that same port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

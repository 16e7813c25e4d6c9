// Stand-in for the NewPay server, which can't be had here: sales kept in memory on
// http://localhost:<port>/, by the protocol in ../shared/DESIGN.md. Start: NewPayServer <port>.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NewPayServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _address;

        public Server(int port)
        {
            _address = $"http://localhost:{port}/";
            _listener.Prefixes.Add(_address);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The status of each sale by its token: NotPaid, Paid or Cancelled.
        /// </summary>
        public ConcurrentDictionary<string, string> Sales { get; } = new ConcurrentDictionary<string, string>();

        public static void Main(string[] args)
        {
            using (var server = new Server(int.Parse(args[0])))
            {
                Console.WriteLine($"NewPay stand-in listens on {server._address}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                int code;
                object answer;
                try
                {
                    (code, answer) = Answer(context.Request);
                }
                catch (Exception exception)
                {
                    (code, answer) = (400, new { error = exception.Message });
                }

                try
                {
                    var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    context.Response.StatusCode = code;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // Mono has already answered a POST without a body by itself.
                }
            }
        }

        private (int, object) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            var post = request.HttpMethod == "POST";
            if (path[0] == "")
            {
                return (200, new { });
            }

            if (path[0] == "sales" && path.Length == 1 && post)
            {
                var sum = (decimal)JObject.Parse(new StreamReader(request.InputStream).ReadToEnd())["sum"];
                if (sum <= 0)
                {
                    return (400, new { error = "Сумма продажи должна быть больше нуля." });
                }

                var token = Guid.NewGuid().ToString("N");
                var link = $"{_address}pay/{token}";
                Sales[token] = "NotPaid";
                Console.WriteLine($"Продажа {token} на {sum}: {link}");
                return (200, new { saleToken = token, payLink = link });
            }

            if (path.Length < 2 || !Sales.TryGetValue(path[1], out var status))
            {
                return (404, new { error = "Продажа не найдена." });
            }

            if (path[0] == "sales" && path.Length == 2 && !post)
            {
                return (200, new { status });
            }

            if (path[0] == "sales" && path.Length == 3 && path[2] == "cancel" && post)
            {
                return Change(path[1], status, "Cancelled");
            }

            if (path[0] == "pay" && path.Length == 2 && post)
            {
                return status == "Cancelled" ? (409, new { error = "Продажа отменена." }) : Change(path[1], status, "Paid");
            }

            return (404, new { error = "Неизвестный запрос." });
        }

        private (int, object) Change(string token, string status, string newStatus)
        {
            Sales[token] = newStatus;
            Console.WriteLine($"Продажа {token}: {status} -> {newStatus}" + (status == "Paid" && newStatus == "Cancelled" ? " (возврат)" : ""));
            return (200, new { });
        }
    }
}

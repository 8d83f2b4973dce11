// Stand-in for the controller server. Start: Controller --port N --data DIR. It listens on
// https://127.0.0.1:N only; at first start it creates its CAs, TLS certificate, token key and a
// user PKCS#12 in DIR and copies the example controller.json there when DIR has none.
using System;
using System.IO;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.Controller
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 0;
            string dir = null;
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[++i]);
                }
                else if (args[i] == "--data")
                {
                    dir = args[++i];
                }
            }
            if (port == 0 || dir == null)
            {
                Console.Error.WriteLine("usage: Controller --port N --data DIR");
                return 2;
            }
            Directory.CreateDirectory(dir);
            var controller = new Controller(dir, port);

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = dir });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(controller.Tls)));
            var app = builder.Build();
            controller.Map(app);
            app.Start();

            Console.WriteLine($"listening on https://127.0.0.1:{port}");
            Console.WriteLine($"url config: https://127.0.0.1:{port}/{controller.UrlConfig()}");
            if (controller.UserCertificate != null)
            {
                Console.WriteLine($"user certificate: {controller.UserCertificate}");
            }
            app.WaitForShutdown();
            return 0;
        }
    }
}

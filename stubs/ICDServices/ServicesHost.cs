// Stand-in for the servers the ICD talks to: hosts them on 127.0.0.1 and hands each request to
// the handler registered for its path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ICDServices
{
    public class ServicesHost : IDisposable
    {
        private readonly List<IWebHost> hosts = new List<IWebHost>();
        private readonly Dictionary<string, Route> routes = new Dictionary<string, Route>(StringComparer.OrdinalIgnoreCase);

        public ServicesHost(ServiceSettings settings)
        {
            Settings = settings;
            Directory.CreateDirectory(settings.DataFolder);
            // The data files a server answers from start as the samples beside the program.
            foreach (var sample in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data"), "*.json"))
            {
                var dataFile = DataFile(Path.GetFileName(sample));
                if (!File.Exists(dataFile))
                    File.Copy(sample, dataFile);
            }
            Authority = new CertificateAuthority(settings.DataFolder, "http://127.0.0.1:" + settings.HttpPort);
            QuariVioService.Register(this);
            ItsService.Register(this);
            CarrierService.Register(this);
        }

        public ServiceSettings Settings { get; }

        public CertificateAuthority Authority { get; }

        /// <summary>
        /// A handler answers an object written as JSON, or a string written as it stands.
        /// </summary>
        public delegate object Handler(HttpContext context, string body);

        private sealed class Route
        {
            public string Server;
            public Handler Handler;
        }

        public void Map(string server, string path, Handler handler) =>
            routes[path] = new Route { Server = server, Handler = handler };

        public string DataFile(string name) => Path.Combine(Settings.DataFolder, name);

        private static readonly object KeepSync = new object();

        /// <summary>
        /// Keeps what a server received, one line of JSON a request, in a data file.
        /// </summary>
        public void Keep(string name, string json)
        {
            lock (KeepSync)
                File.AppendAllText(DataFile(name), JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }).ToString(Formatting.None) + Environment.NewLine);
        }

        /// <summary>
        /// SHA-256, lower-case hex, of a data file's compact JSON.
        /// </summary>
        public string Hash(string name)
        {
            var compact = JToken.Parse(File.ReadAllText(DataFile(name))).ToString(Formatting.None);
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
                return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(compact))).ToLowerInvariant();
        }

        public void Start()
        {
            hosts.Add(StartHost(Settings.HttpPort, null));
            hosts.Add(StartHost(Settings.NetworkPort, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
            {
                ServerCertificate = Authority.IssueServerCertificate("127.0.0.1", Settings.CertificateValidityDays),
                ClientCertificateMode = ClientCertificateMode.RequireCertificate,
                ClientCertificateValidation = (certificate, chain, errors) => Authority.IsIssued(certificate)
            })));
            hosts.Add(StartHost(Settings.CCDWSPort, listen => listen.UseHttps(Authority.IssueServerCertificate(Settings.CCDWSCertificateName, Settings.CertificateValidityDays))));
            folderResponder = new System.Threading.Timer(_ => CarrierService.AnswerNetworkFolders(this), null, 0, 500);
        }

        private System.Threading.Timer folderResponder;

        /// <summary>
        /// A host on 127.0.0.1; with a configure action, Kestrel's listen options are set by it
        /// (HTTPS).
        /// </summary>
        public IWebHost StartHost(int port, Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions> configure)
        {
            var host = WebHost.CreateDefaultBuilder()
                .UseKestrel(options => options.Listen(IPAddress.Loopback, port, listen => configure?.Invoke(listen)))
                .UseSetting(WebHostDefaults.ApplicationKey, "ICDServices")
                .Configure(app => app.Run(Dispatch))
                .Build();
            host.Start();
            return host;
        }

        private async Task Dispatch(HttpContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                body = await reader.ReadToEndAsync();

            if (!routes.TryGetValue(context.Request.Path.Value ?? "", out var route))
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }
            if (Settings.Failing.Contains(route.Server))
            {
                context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                return;
            }

            object result;
            try
            {
                result = route.Handler(context, body);
            }
            catch (ServiceException e)
            {
                context.Response.StatusCode = e.StatusCode;
                await context.Response.WriteAsync(e.Message);
                return;
            }
            if (result is string text)
            {
                context.Response.ContentType = context.Response.ContentType ?? "text/plain";
                await context.Response.WriteAsync(text);
            }
            else if (result != null)
            {
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(result));
            }
        }

        public void Dispose()
        {
            folderResponder?.Dispose();
            foreach (var host in hosts)
            {
                host.StopAsync(TimeSpan.FromSeconds(5)).Wait();
                host.Dispose();
            }
            hosts.Clear();
        }
    }

    /// <summary>
    /// A request the stand-in refuses, with the HTTP status it answers.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}

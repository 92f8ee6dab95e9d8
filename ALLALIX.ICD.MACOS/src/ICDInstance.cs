using System;
using System.IO;
using System.Reflection;
using ALLALIX.Core.ICD;
using Microsoft.AspNetCore.Hosting;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore;
using QuariVio.Common;
using System.Net;

namespace ALLALIX.ICD.MACOS
{
    /// <summary>
    /// Nearly all state is static and shared with the controller and the ini handler. Constructing
    /// another instance replaces it; only webHost belongs to the instance.
    /// </summary>
    public class ICDInstance
    {
        /// <summary>
        /// Watches for the files in the received folder and deletes the InputFile and SourceFile
        /// regardless of the processing outcome. ICD only needs to detect the input and trigger input processing,
        /// ITS will handle the rest.
        /// </summary>
        private static InputWatcher InputWatcher;

        /// <summary>
        /// Responsible for establishing and tearing down the CCDWS Network Loops for each configured carrier.
        /// At the moment data transmitted to/from CCDWS network is NOT processed.
        /// Just the Connection lifecycle is maintained.
        /// </summary>
        private static CCDWSNetworkWatcher CCDWSNetworkWatcher;

        /// <summary>
        /// Gets a claim processor that strictly looks for configurations in the ICD.ini file.
        /// This is only trying to prevent command line switch and function refactoring side effects.
        /// Things can and should be setup in a cleaner dependency injected way.
        /// 
        /// Note: Kestrel based web-api's fetch this object to use functions but in general do not use config stored in it.
        /// </summary>
        public static ClaimProcessor ClaimProcessor;
        private static FileSystemWatcher IcdFileWatcher;
        /// <summary>
        /// This lock serialises ini reloads. One save can raise Changed more than once, and each
        /// event runs a full reload.
        /// </summary>
        private static object Sync = new object();
        public static CertificateManager CertificateManager;
        public static string InstallationId { get; set; }

        IWebHost webHost;

        /// <summary>
        /// Order matters: ClaimProcessor must exist before the watchers that take it. A failure is
        /// only logged, and every field from the failing step on stays null.
        /// </summary>
        public ICDInstance(string installationId)
        {
            try
            {
                InstallationId = installationId;
                CertificateManager = new CertificateManager();
                ClaimProcessor = new ClaimProcessor(InstallationId);
                InputWatcher = new InputWatcher(ClaimProcessor);
                CCDWSNetworkWatcher = new CCDWSNetworkWatcher(ClaimProcessor);

            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error("Exception occurred during ICDInstance initialization. Message: " + e.Message, e);
            }
        }

        public void StartICD(string[] args)
        {
            // Null when the constructor failed; that failure is logged there.
            CertificateManager?.Start(true);

            try
            {
                string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
                ZENLELIXLoggerManager.Logger.Info("Service starting from assembly Path " + assemblyPath);

                // An exception anywhere in this block returns before the ini and input watchers
                // start.
                CertificateUtils.ValidateUserPermission();

                X509Certificate2 serverCertificate = CertificateManager.GetCertificate.GetLatestCertificateFromStore("ICD");
                // A missing certificate is only logged. The web API stays down, but the watchers
                // below still start.
                if (serverCertificate != null)
                {
                    ZENLELIXLoggerManager.Logger.Info("Server Certificate found for ICD.");

                    //START Kestrel WebHost
                    StartWebHost(args, serverCertificate);
                }
                else
                {
                    ZENLELIXLoggerManager.Logger.Error("Server Certificate not found for ICD.");
                }
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error("Exception occurred in StartICD Method, ICD won't run. Message: " + e.Message, e);
                return;
            }
            

            // An absent or unparsable value leaves autoRefresh false, so automatic reloading is
            // opt-in.
            bool.TryParse(ICDConfigurationManager.GetValueFromSection("ICD", "AutoRefreshIni"), out bool autoRefresh);

            //Initialize the ini file watcher to watch for any changes in the ICD.ini and trigger a reload if needed.
            if (autoRefresh)
            {
                IcdFileWatcher = new FileSystemWatcher
                {
                    Path = AppContext.BaseDirectory,
                    Filter = "ICD.ini",
                    NotifyFilter = NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                IcdFileWatcher.Changed += new FileSystemEventHandler(INIWatcherEventHandler);
            }

            // These are null when the constructor failed.
            InputWatcher?.Start();
            CCDWSNetworkWatcher?.Start();
        }

        private void StartWebHost(string[] args, X509Certificate2 serverCertificate)
        {
            // A missing Port falls back to 5000. A non-numeric value throws, and StartICD then
            // returns without starting the watchers.
            int port = int.Parse(ICDConfigurationManager.GetValueFromSection("WebInterface", "Port")
                ?? "5000");
            ZENLELIXLoggerManager.Logger.Info("Starting ICD Web API.");


            webHost = WebHost.CreateDefaultBuilder(args)
            .UseKestrel(options =>
            {
                // Kestrel binds to this HTTPS endpoint on all interfaces. Endpoints set through
                // Listen take precedence over the UseUrls address below.
                options.Listen(IPAddress.Any, port, listenOptions =>
                {
                    listenOptions.UseHttps(serverCertificate);
                });
            })
            .UseUrls($"https://*:{port}")
            .UseStartup<Startup>()
            .UseSetting("applicationName", "ICD")
            .Build();
            // The host is not awaited, so StartICD returns at once. A startup failure shows up
            // only in this log.
            webHost.RunAsync().ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    ZENLELIXLoggerManager.Logger.Error("ICD Web API Failed to start. Message: " + t.Exception.Message, t.Exception);
                }
            });
        }

        /// <summary>
        /// Configuration is reloaded first, so the logger and the restarted watchers see the new
        /// values.
        /// </summary>
        private static void INIWatcherEventHandler(object source, FileSystemEventArgs args)
        {
            lock (Sync)
            {
                try
                {
                    ICDConfigurationManager.ReloadICDConfigurations();
                    ZENLELIXLoggerManager.ReInitializeLog();

                    ZENLELIXLoggerManager.Logger.Info("Ini file changed.");
                    ZENLELIXLoggerManager.Logger.Info("Ini Rebuilt");

                    InputWatcher.Restart();
                    CCDWSNetworkWatcher.Restart();
                }
                catch (Exception e)
                {
                    ZENLELIXLoggerManager.Logger.Error("INIFileWatcher Error. Message: " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// The ini watcher stops first so that no reload restarts watchers during shutdown.
        /// </summary>
        public void StopICD()
        {
            //Dispose watchers and claim processor
            if (IcdFileWatcher != null)
            {
                ZENLELIXLoggerManager.Logger.Info("Disposing ICD file watcher.");
                IcdFileWatcher.EnableRaisingEvents = false;
                IcdFileWatcher.Dispose();
                ZENLELIXLoggerManager.Logger.Info("ICD file watcher disposed.");
            }

            InputWatcher?.Stop();
            CCDWSNetworkWatcher?.Stop();
            ClaimProcessor?.Dispose();
            if (CertificateManager != null)
            {
                CertificateManager.Stop();
                ZENLELIXLoggerManager.Logger.Info("CertificateManager Stopped.");
            }
            if (webHost != null)
            {
                // This waits up to 10 seconds for in-flight requests and blocks the caller until
                // the host stops.
                webHost.StopAsync(TimeSpan.FromSeconds(10)).Wait();
                webHost.Dispose();
                ZENLELIXLoggerManager.Logger.Info("WebHost Stopped.");
            }
            //END Kestrel WebHost

            InputWatcher?.Stop();
            CCDWSNetworkWatcher?.Stop();
            ClaimProcessor?.Dispose();
            
            ZENLELIXLoggerManager.Logger.Info("Service Stopped.");
        }

    }
}

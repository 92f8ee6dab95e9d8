using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ALLALIX.Core.Certificate;
using ALLALIX.Core.ICD;
using ICDServices;
using QuariVio.Common;
using QuariVio.CSRGenerator;

namespace ICD.Tests
{
    /// <summary>
    /// One ICD installation for the tests of the core and the program: the shipped ICD.ini with its
    /// paths in a temporary folder and its URLs at stubs/ICDServices hosted on free ports, and a
    /// provider digital ID registered in its keystore. The ICD's configuration, logger and
    /// certificate store are static, so the process shares this one.
    /// </summary>
    public sealed class IcdEnvironment
    {
        public const string Provider = "1RE0C6BLS";
        public const string Office = "V6V7";
        private static readonly Lazy<IcdEnvironment> instance = new Lazy<IcdEnvironment>(() => new IcdEnvironment());

        public static IcdEnvironment Current
        {
            get
            {
                var environment = instance.Value;
                ICDConfigurationManager.Init(environment.IniPath);
                return environment;
            }
        }

        public static string RepositoryRoot
        {
            get
            {
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "ICD.sln")))
                    folder = folder.Parent;
                return folder.FullName;
            }
        }

        private IcdEnvironment()
        {
            Folder = TestCertificates.NewFolder();
            Settings = new ServiceSettings
            {
                DataFolder = Path.Combine(Folder, "services"),
                HttpPort = TestCertificates.FreePort(),
                NetworkPort = TestCertificates.FreePort(),
                CCDWSPort = TestCertificates.FreePort()
            };
            Settings.CCDWSFolders.Add(Path.Combine(Folder, "ccdws", "CCD1"));
            Directory.CreateDirectory(Settings.CCDWSFolders[0]);
            Directory.CreateDirectory(Settings.DataFolder);
            File.WriteAllText(Path.Combine(Settings.DataFolder, "ncpl.json"), Ncpl("INS"));
            Services = new ServicesHost(Settings);
            Services.Start();

            // Beside the program, where a hosted ICDInstance watches it.
            IniPath = Path.Combine(AppContext.BaseDirectory, "ICD.ini");
            File.WriteAllText(IniPath, IniText(Folder, InstallationId, TestCertificates.FreePort()));
            Directory.CreateDirectory(ClaimsFolder);
            ICDConfigurationManager.Init(IniPath);

            var store = new JavaCertificateStore(Path.Combine(Folder, "icd.jks"), "changeit", ZENLELIXLoggerManager.Logger, 0);
            new GetNewQuariVio(Guid.Parse(InstallationId), QuariVioUrl, "CanDentAssocCA", ZENLELIXLoggerManager.Logger, store)
                .HandleGetNewQuariVio($"{Provider}-{Office}", new CertificateRequestGenerator(), "ICD");
        }

        public string Folder { get; }
        public string IniPath { get; }
        public ServiceSettings Settings { get; }
        public ServicesHost Services { get; }
        public string InstallationId { get; } = Guid.NewGuid().ToString();
        public string ClaimsFolder => Path.Combine(Folder, "claims");
        public string QuariVioUrl => "http://127.0.0.1:" + Settings.HttpPort;

        /// <summary>
        /// The shipped ICD.ini, its paths moved to a folder and its URLs to the stand-in.
        /// </summary>
        public string IniText(string folder, string installationId, int webPort) =>
            File.ReadAllText(Path.Combine(RepositoryRoot, "ALLALIX.ICD.MACOS", "src", "ICD.ini"))
            .Replace("/tmp/ICD", folder)
            .Replace(":7080", ":" + Settings.HttpPort)
            .Replace(":7443", ":" + Settings.NetworkPort)
            .Replace(":7444", ":" + Settings.CCDWSPort)
            .Replace("Port=5443", "Port=" + webPort)
            .Replace("InstallationID=", "InstallationID=" + installationId)
            .Replace("CCDWSTimeout=120000", "CCDWSTimeout=3000");

        public string Ini(string key) =>
            new Regex("^" + key + "=(.*)$", RegexOptions.Multiline).Match(File.ReadAllText(IniPath)).Groups[1].Value.Trim();

        /// <summary>
        /// A carrier list: 610620 on the given carrier network, 610099 on the CCDWS network CCD1 and
        /// 610555 on a network that ICD.ini gives no endpoints.
        /// </summary>
        public static string Ncpl(string network) =>
            "{ \"carriers\": [ " +
            $"{{ \"bin\": \"610620\", \"network\": [ {{ \"network_folder\": \"{network}\", \"load\": {{ \"percent\": 100 }} }} ] }}, " +
            "{ \"bin\": \"610099\", \"network\": [ { \"network_folder\": \"CCD1\", \"load\": { \"percent\": 100 } } ] }, " +
            "{ \"bin\": \"610555\", \"network\": [ { \"network_folder\": \"NOEP\", \"load\": { \"percent\": 100 } } ] } ] }";

        /// <summary>
        /// Sets a key of ICD.ini (its first occurrence) and reloads the configuration.
        /// </summary>
        public void SetIni(string key, string value)
        {
            var text = File.ReadAllText(IniPath);
            File.WriteAllText(IniPath, new Regex("^" + key + "=.*$", RegexOptions.Multiline).Replace(text, key + "=" + value, 1));
            ICDConfigurationManager.Init(IniPath);
        }

        /// <summary>
        /// A file's text while its writer, such as the logger, still holds it open.
        /// </summary>
        public static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        public string Log() => ReadShared(Path.Combine(ClaimsFolder, "ICD_Log.log"));

        public string ServiceData(string name) => Path.Combine(Settings.DataFolder, name);

        /// <summary>
        /// The lines a stand-in server kept in a data file, empty when none.
        /// </summary>
        public string[] Kept(string name) => File.Exists(ServiceData(name)) ? File.ReadAllLines(ServiceData(name)) : new string[0];

        public static bool Eventually(Func<bool> condition, int milliseconds = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}

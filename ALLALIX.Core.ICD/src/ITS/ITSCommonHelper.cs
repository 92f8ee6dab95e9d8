/*
 * Builds the metadata block sent to ITS: the OS description, the entry assembly version, the CCDWS
 * executable's file version, an internal IPv4 address and the installation id. The two private
 * lookups catch their own exceptions and fall back to null or "". A missing file or a network
 * failure therefore still leaves the rest of the metadata filled in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using QuariVio.Common;

namespace ALLALIX.Core.ICD.ITS
{
    public static class ITSCommonHelper
    {
        /// <summary>
        /// What ITS is told of this installation with every payload and error report.
        /// </summary>
        public static Metadata GetMetadata()
        {
            // Any exception left here, from the OS description, the assembly name or the
            // installation id, makes the whole metadata null, and GetStorePayload then serializes
            // that null Metadata as it is.
            try
            {
                return new Metadata
                {
                    OS = RuntimeInformation.OSDescription,
                    ICDVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                    CCDWSVersion = GetCCDWSVersion(),
                    InternalIP = GetInternalIp(),
                    InstallationID = ClaimProcessor.InstallationId
                };
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred getting metadata. Message: {e.Message}", e);
                return null;
            }
        }

        /// <summary>
        /// The version of CCDWSLocation when it is set, else of ccdws.exe one folder above the first
        /// network folder; null when neither is there.
        /// </summary>
        private static string GetCCDWSVersion()
        {
            try
            {
                var ccdwsLocation = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSLocation");
                if (!string.IsNullOrWhiteSpace(ccdwsLocation) && File.Exists(ccdwsLocation))
                    return FileVersionInfo.GetVersionInfo(ccdwsLocation).FileVersion;

                var firstNetwork = ICDConfigurationManager.GetSection("Networks").GetChildren().FirstOrDefault();
                if (firstNetwork == null)
                    return null;
                // Trimming the trailing separator makes GetParent return the folder above the
                // network folder: "C:\CCDWS\Net1\" becomes "C:\CCDWS\Net1", whose parent
                // "C:\CCDWS" gives "C:\CCDWS\ccdws.exe". A network folder at a drive root has no
                // parent, and the exception that follows is caught below.
                var ccdwsPath = Path.Combine(Directory.GetParent(firstNetwork.Value.TrimEnd('\\', '/')).FullName, "ccdws.exe");
                return File.Exists(ccdwsPath) ? FileVersionInfo.GetVersionInfo(ccdwsPath).FileVersion : null;
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred retrieving CCDWS Version. Message: {e.Message}", e);
                return null;
            }
        }

        /// <summary>
        /// IPAddressForMac on macOS, else the first IPv4 unicast address that is not loopback.
        /// </summary>
        private static string GetInternalIp()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return ICDConfigurationManager.GetValueFromSection("ICD", "IPAddressForMac");
                // Addresses are taken in the order the interfaces are listed, so on a host with
                // several adapters the first non-loopback IPv4 address wins; the result is "" when
                // there is none.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}

/*
 * Builds the diagnostic connectivity checker for a web service kind, choosing the concrete
 * implementation by service type and, for the auto-updater only, by operating system.
 * GetAllWebServiceConnectivityObjects walks every WebServiceType value, builds each checker
 * through the single-type method and runs its Validate before adding it, so callers get checkers
 * that have already been validated once.
 */
using ALLALIX.Core.ICD.Diagnostic;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ALLALIX.Core.ICD.Diagnostic
{
    public class WebServiceConnectivityFactory
    {
        /// <summary>
        /// consutructs connectivity object for specified webservice type
        /// </summary>
        /// <param name="wst"></param>
        /// <returns>connectivity object</returns>
        public static IWebServiceConnectity GetWebServiceConnectivity(WebServiceType wst)
        {
            IWebServiceConnectity retVal = null;
            // Checked on each call; any platform other than Windows gets the macOS auto-updater.
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            switch (wst)
            {
                case WebServiceType.AutoUpdater:
                    if (isWindows)
                    {
                        retVal = new WindowsAutoUpdater();
                    }
                    else
                    {
                        retVal = new MacOSAutoUpdater();
                    }
                    break;
                case WebServiceType.CCDWSLocalWebAPI:
                    retVal = new CCDWSConnectivity();
                    break;
                case WebServiceType.QuariVio:
                    retVal = new QuariVioConnectivity();
                    break;
                case WebServiceType.ITS:
                    retVal = new ITSConnectivity();
                    break;
                case WebServiceType.ICDLocalWebService:
                    retVal = new LocalICDWebServiceConnectivity();
                    break;
                case WebServiceType.ItransCarrierNetwork:
                    retVal = new ITransCarrierNetworkConnectivity();
                    break;
                case WebServiceType.NCPL:
                    retVal = new NCPLConnecivity();
                    break;
                default:
                    // Reached only for a value with no case, such as a number cast to
                    // WebServiceType outside the defined members.
                    throw new NotSupportedException();
            }
            return retVal;
        }

        /// <summary>
        /// constructs all connectivity objects
        /// </summary>
        /// <returns>validated connectivity objects list</returns>
        public static List<IWebServiceConnectity> GetAllWebServiceConnectivityObjects()
        {
            List<IWebServiceConnectity> retVal = new List<IWebServiceConnectity>();
            // Entries come out in the enum's numeric order, AutoUpdater first and ITS last.
            foreach (WebServiceType wst in Enum.GetValues(typeof(WebServiceType)))
            {
                var cnf = GetWebServiceConnectivity(wst);
                // The returned status is discarded; if Validate throws, the loop stops and no list
                // is returned.
                cnf.Validate();
                retVal.Add(cnf);
            }
            return retVal;
        }

    }
}

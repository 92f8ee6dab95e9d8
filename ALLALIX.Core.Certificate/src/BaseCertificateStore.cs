/*
 * Holds an in-memory index of X.509 certificates as a Snapshot that derived stores build and swap
 * in through PublishSnapshot. Readers take the current snapshot once and look a certificate up by
 * thumbprint, issued-to/issued-by pair, common name, or provider/office/issuer key. On a miss each
 * lookup calls the abstract ReloadAllCertificates, then reads Current again and retries once. The
 * retry only finds new entries if the reload published a new snapshot. Composite keys are built by
 * static helpers that join trimmed parts with a pipe, and derived stores must build their
 * dictionary keys the same way for lookups to hit.
 */
using ZENLELIX.Common;
using ZENLELIX.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace ALLALIX.Core.Certificate
{
    public abstract class BaseCertificateStore
    {
        protected readonly Logger _logger;
        protected readonly TimeSpan _certificateReloadTtl;
        /// <summary>
        /// Volatile so a snapshot published on one thread is seen by readers on others. A reader
        /// copies the reference once and then works on one consistent set of indexes while a reload
        /// replaces it. It starts as Snapshot.Empty, so lookups never see null.
        /// </summary>
        private volatile Snapshot _snapshot = Snapshot.Empty;

        public BaseCertificateStore(Logger logger, int certificateReloadDelay)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // certificateReloadDelay is in seconds, as its callers give it; 5 gives a TTL of 00:00:05.
            _certificateReloadTtl = TimeSpan.FromSeconds(certificateReloadDelay);
        }

        public IReadOnlyList<X509Certificate2> Certificates => _snapshot.All;
        /// <summary>
        /// Builds a new array from the dictionary values on each access, giving one certificate per
        /// provider|office|issuer key.
        /// </summary>
        public IReadOnlyList<X509Certificate2> ProviderCertificates => _snapshot.LatestByProviderOfficeIssuer.Values.ToArray();

        protected Snapshot Current => _snapshot;

        /// <summary>
        /// Replaces the whole snapshot in one reference write instead of editing dictionaries in
        /// place, so no reader sees a half-built index. Null is refused to keep Current non-null.
        /// </summary>
        protected void PublishSnapshot(Snapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            _snapshot = snapshot; // atomic reference assign
        }

        public abstract void ReloadAllCertificates();
        public abstract void AddCertificate(X509Certificate2 certificate, bool overwrite = false);
        public abstract void AddCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation, bool overwrite = false);
        public abstract void DeleteCertificate(X509Certificate2 certificate);

        public X509Certificate2 GetServerCertificateByThumbprint(string thumbprint)
        {
            // Input rejected here returns null at once and never triggers a reload.
            if (thumbprint.IsNullOrWhiteSpace())
                return null;

            var snap = Current;

            if (snap.ServerCertsByThumbprint.TryGetValue(thumbprint, out var cert))
                return cert;

            // A miss forces a full reload, so repeated lookups of a thumbprint that is not present
            // reload on every call.
            ReloadAllCertificates();
            snap = Current;

            // re-test with NEW snapshot
            if (snap.ServerCertsByThumbprint.TryGetValue(thumbprint, out cert))
                return cert;

            return null;
        }

        public X509Certificate2 GetServerCertificateByCommonName(string commonName)
        {
            if (commonName.IsNullOrWhiteSpace())
                return null;

            var snap = Current;

            if (snap.ServerLatestByCommonName.TryGetValue(commonName, out var cert))
                return cert;

            ReloadAllCertificates();
            snap = Current;

            if (snap.ServerLatestByCommonName.TryGetValue(commonName, out cert))
                return cert;

            return null;
        }
        public X509Certificate2 GetServerCertsByIssuedToIssuedBy(string issuedTo, string issuedBy)
        {
            if (issuedTo.IsNullOrWhiteSpace() || issuedBy.IsNullOrWhiteSpace())
                return null;

            var snap = Current;
            // Built with MakeIssuedToIssuedBy, so (" web01 ", "RootCA") gives "web01|RootCA".
            var key = MakeIssuedToIssuedBy(issuedTo, issuedBy);

            if (snap.ServerCertsByIssuedToIssuedBy.TryGetValue(key, out var cert))
                return cert;

            ReloadAllCertificates();
            snap = Current;

            if (snap.ServerCertsByIssuedToIssuedBy.TryGetValue(key, out cert))
                return cert;

            return null;
        }

        public X509Certificate2 GetFirstProviderCert(List<string> certIssuerList)
        {
            if (certIssuerList == null || certIssuerList.Count < 1)
                return null;

            var snap = Current;

            // Walks the dictionary in its enumeration order, not the order of certIssuerList. It
            // returns the first entry whose issuer segment matches any listed issuer ignoring case
            // and whose validity window strictly contains the current time. A matching certificate
            // that is expired or not yet valid is skipped.
            foreach (var providerCertKeyPair in snap.LatestByProviderOfficeIssuer)
                if (certIssuerList.Any(i => i.EqualsIgnoreCase(GetIssuerFromProviderKey(providerCertKeyPair.Key)) && providerCertKeyPair.Value.NotBefore < DateTime.Now && providerCertKeyPair.Value.NotAfter > DateTime.Now))
                    return providerCertKeyPair.Value;

            ReloadAllCertificates();
            snap = Current;

            foreach (var providerCertKeyPair in snap.LatestByProviderOfficeIssuer)
                if (certIssuerList.Any(i => i.EqualsIgnoreCase(GetIssuerFromProviderKey(providerCertKeyPair.Key)) && providerCertKeyPair.Value.NotBefore < DateTime.Now && providerCertKeyPair.Value.NotAfter > DateTime.Now))
                    return providerCertKeyPair.Value;

            return null;
        }

        public X509Certificate2 GetLatestProviderCertificate(string providerId, string officeId, List<string> certIssuerList)
        {
            try
            {
                var snap = Current;

                if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(officeId)) return null;
                if (certIssuerList == null || certIssuerList.Count == 0) return null;
                
                // Reads from the snapshot taken above. The whole method, reload included, sits
                // inside the try, so any exception is logged and turns into null.
                X509Certificate2 best = GetProviderCertFromSnap(snap, providerId, officeId, certIssuerList);

                if (best == null)
                {
                    ReloadAllCertificates();

                    snap = Current;

                    // Same selection as GetProviderCertFromSnap, run against the newly read
                    // snapshot.
                    for (var i = 0; i < certIssuerList.Count; i++)
                    {
                        var issuer = certIssuerList[i];
                        if (string.IsNullOrWhiteSpace(issuer)) continue;

                        var key = MakeProviderKey(providerId, officeId, issuer.Trim());

                        if (snap.LatestByProviderOfficeIssuer.TryGetValue(key, out var cert))
                        {
                            if (best == null || cert.NotAfter > best.NotAfter)
                                best = cert;
                        }
                    }

                }


                return best;
            }
            catch (Exception ex)
            {
                _logger.Error("BaseCertificateStore: GetLatestProviderCertificate failed. Message: " + ex.Message + ".", ex);
                return null;
            }
        }

        /// <summary>
        /// Looks up providerId|officeId|issuer for each non-blank issuer in list order and keeps
        /// the certificate with the latest NotAfter. On a tie the earlier issuer wins because the
        /// comparison is strict. If issuers A and B both match and B's certificate expires later, B
        /// is returned. The start of the validity window is not checked here.
        /// </summary>
        private X509Certificate2 GetProviderCertFromSnap(Snapshot snap, string providerId, string officeId, List<string> certIssuerList)
        {
            X509Certificate2 best = null;

            for (var i = 0; i < certIssuerList.Count; i++)
            {
                var issuer = certIssuerList[i];
                if (string.IsNullOrWhiteSpace(issuer)) continue;

                var key = MakeProviderKey(providerId, officeId, issuer.Trim());

                if (snap.LatestByProviderOfficeIssuer.TryGetValue(key, out var cert))
                {
                    if (best == null || cert.NotAfter > best.NotAfter)
                        best = cert;
                }
            }

            return best;
        }

        /// <summary>
        /// Pulls a display name from a distinguished-name string. It returns the CN value if any
        /// comma-separated part contains "CN=", else the first part containing "O=", else an empty
        /// string. Null or empty input comes back unchanged.
        /// </summary>
        internal string ParseName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            // split the string by " to avoid including "," inside names that have commas
            string[] parts = name.Split('"');
            List<string> output = new List<string>(parts.Length);
            // Even indexes lie outside quotes and are split on commas, and the quoted text at the
            // next odd index is glued onto the last piece, so commas inside quotes stay. For
            // CN="Doe, J",O=X the parts are CN=, Doe, J and ,O=X. That gives the pieces CN=Doe, J,
            // an empty string and O=X, so the method returns Doe, J.
            for (int i = 0; i < parts.Length; i += 2)
            {
                string[] inner = parts[i].Split(',');
                // if this is not the last part of the string, add the next part ending
                if (i < parts.Length - 1 && inner.Length != 0)
                    inner[inner.Length - 1] += parts[i + 1];
                output.AddRange(inner);
            }

            for (int i = 0; i < output.Count; i++)
            {
                string s = output[i];
                // Replace strips every "CN=" in the piece, not just the leading one, before
                // trimming.
                if (s != null && s.Contains("CN="))
                    return s.Replace("CN=", "").Trim();

            }


            for (int i = 0; i < output.Count; i++)
            {
                string s = output[i];
                if (s != null && s.Contains("O="))
                    return s.Replace("O=", "").Trim();
            }

            return "";
        }

        /// <summary>
        /// Null parts become empty and each part is trimmed, so (" 12 ", null, "CA ") gives
        /// "12||CA".
        /// </summary>
        protected static string MakeProviderKey(string providerId, string officeId, string issuer)
            => (providerId ?? "").Trim() + "|" + (officeId ?? "").Trim() + "|" + (issuer ?? "").Trim();

        /// <summary>
        /// Returns the third pipe-separated segment, so "12|7|CA" gives CA. A key with fewer than
        /// two pipes throws IndexOutOfRangeException.
        /// </summary>
        protected static string GetIssuerFromProviderKey(string key)
            => key.Split(new string[] { "|" }, StringSplitOptions.None)[2];

        protected static string MakeIssuedToIssuedBy(string issuedTo, string issuedBy)
            => (issuedTo ?? "").Trim() + "|" + (issuedBy ?? "").Trim();

        /// <summary>
        /// Groups one set of indexes behind get-only properties, so PublishSnapshot can swap all of
        /// them together.
        /// </summary>
        protected sealed class Snapshot
        {
            /// <summary>
            /// These empty dictionaries compare keys with OrdinalIgnoreCase. Snapshots from derived
            /// stores use whatever comparer their dictionaries were created with.
            /// </summary>
            public static readonly Snapshot Empty = new Snapshot(
                Array.Empty<X509Certificate2>(),
                new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase));

            public Snapshot(
                X509Certificate2[] all,
                Dictionary<string, X509Certificate2> serverCertsByThumbprint,
                Dictionary<string, X509Certificate2> serverCertsByIssuedToIssuedBy,
                Dictionary<string, X509Certificate2> serverLatestByCommonName,
                Dictionary<string, X509Certificate2> latestByProviderOfficeIssuer)
            {
                All = all;
                ServerCertsByThumbprint = serverCertsByThumbprint;
                ServerCertsByIssuedToIssuedBy = serverCertsByIssuedToIssuedBy;
                ServerLatestByCommonName = serverLatestByCommonName;
                LatestByProviderOfficeIssuer = latestByProviderOfficeIssuer;
            }

            public X509Certificate2[] All { get; }

            // By thumbprint (lookup)
            public Dictionary<string, X509Certificate2> ServerCertsByThumbprint { get; }

            // By issuedTo/issuedBy (lookup)
            public Dictionary<string, X509Certificate2> ServerCertsByIssuedToIssuedBy { get; }

            // common name -> server cert
            public Dictionary<string, X509Certificate2> ServerLatestByCommonName { get; }

            // provider|office|issuer -> provider cert
            public Dictionary<string, X509Certificate2> LatestByProviderOfficeIssuer { get; }


        }
    }
}

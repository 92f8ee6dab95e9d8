/*
 * Keeps an in-memory snapshot of the certificates in one named Windows certificate store, along
 * with lookup dictionaries built from them. ReloadAllCertificates reads the store and indexes the
 * certificates in BuildSnapshot, then passes the result to PublishSnapshot. Reloads are skipped
 * while the last one is younger than the TTL. An interlocked flag lets only one reload run at a
 * time. Each add or delete writes to the store opened read-write, clears the reload timestamp and
 * reloads at once. The constructor performs the first load, so a failure to open the store
 * surfaces from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ZENLELIX.Common;
using ZENLELIX.Common.Logging;

namespace ALLALIX.Core.Certificate
{
    public class WindowsCertificateStore : BaseCertificateStore
    {
        private readonly string _storeName;
        private readonly StoreLocation _storeLocation;
        /// <summary>
        /// UTC ticks at the start of the last successful reload. Zero means the next reload runs
        /// regardless of the TTL. It is read and written through Interlocked because a long is not
        /// read atomically on every platform.
        /// </summary>
        private long _lastReloadUtcTicks;
        /// <summary>
        /// Set to 1 through CompareExchange while a reload runs and 0 otherwise.
        /// </summary>
        private int _reloadInProgress;

        public WindowsCertificateStore(string storeName, StoreLocation storeLocation, Logger logger, int certificateReloadDelay = 5)
            : base(logger, certificateReloadDelay)
        {
            _storeName = storeName ?? throw new ArgumentNullException(nameof(storeName));
            _storeLocation = storeLocation;

            ReloadAllCertificates();
        }

        public sealed override void ReloadAllCertificates()
        {
            // Captured before the store is read, so the stored timestamp marks when this reload
            // began.
            var nowTicks = DateTime.UtcNow.Ticks;

            var last = Interlocked.Read(ref _lastReloadUtcTicks);
            // Skips the reload while the last one is younger than the TTL. A zero timestamp means
            // no reload has happened yet or one was forced, so the check is bypassed. With a
            // 5-second TTL, a call 3 seconds after the last reload returns at once.
            if (last != 0 && (nowTicks - last) < _certificateReloadTtl.Ticks)
            {
                return;
            }

            // Only the thread that flips the flag from 0 to 1 proceeds. Any concurrent caller
            // returns at once and keeps the current snapshot, and that includes a forced reload
            // from an add or delete.
            if (Interlocked.CompareExchange(ref _reloadInProgress, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var certs = new List<X509Certificate2>(capacity: 200);

                using (var store = new X509Store(_storeName, _storeLocation))
                {
                    // OpenExistingOnly makes Open throw when the store does not exist, instead of
                    // creating it.
                    store.Open(OpenFlags.OpenExistingOnly);
                    foreach (var certificate in store.Certificates)
                    {
                        certs.Add(new X509Certificate2(certificate));
                    }
                }

                var snapshot = BuildSnapshot(certs);
                PublishSnapshot(snapshot);

                // Updated only after a snapshot has been published. If the reload fails, the old
                // value stays, and because this point is reached only when the TTL has expired or
                // the value is zero, the next call tries again.
                Interlocked.Exchange(ref _lastReloadUtcTicks, nowTicks);
            }
            catch (Exception ex)
            {
                _logger.Error($"WindowsCertificateStore: ReloadAllCertificates failed. Message: {ex.Message}.", ex);
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so a failed reload never blocks later ones.
                Volatile.Write(ref _reloadInProgress, 0);
            }
        }

        public sealed override void AddCertificate(X509Certificate2 certificate, bool overwrite = false)
        {
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));

            try
            {
                using (var store = new X509Store(_storeName, _storeLocation))
                {
                    store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);
                    // With overwrite, the stored copy is removed and added back. Without it, a
                    // certificate that Contains already finds is left as it is.
                    if (overwrite)
                    {
                        store.Remove(certificate);
                        store.Add(certificate);
                    }
                    else if (!store.Certificates.Contains(certificate))
                    {
                        store.Add(certificate);
                    }
                }

                // Force a refresh for the next read.
                Interlocked.Exchange(ref _lastReloadUtcTicks, 0);
                // The timestamp was just zeroed, so this reload bypasses the TTL check, though it
                // still returns early if another reload is running.
                ReloadAllCertificates();
            }
            catch (Exception ex)
            {
                _logger.Error($"WindowsCertificateStore: AddCertificate failed. Message: {ex.Message}.", ex);
                throw;
            }
        }

        /// <summary>
        /// Writes to the store picked by the StoreName enum and location, but the reload afterwards
        /// still reads only the store this instance was built with.
        /// </summary>
        public sealed override void AddCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation, bool overwrite = false)
        {
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));

            try
            {
                using (var store = new X509Store(storeName, storeLocation))
                {
                    store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);
                    if (overwrite)
                    {
                        store.Remove(certificate);
                        store.Add(certificate);
                    }
                    else if (!store.Certificates.Contains(certificate))
                    {
                        store.Add(certificate);
                    }
                }

                Interlocked.Exchange(ref _lastReloadUtcTicks, 0);
                ReloadAllCertificates();
            }
            catch (Exception ex)
            {
                _logger.Error($"WindowsCertificateStore: AddCertificate(store) failed. Message: {ex.Message}.", ex);
                throw;
            }
        }

        public sealed override void DeleteCertificate(X509Certificate2 certificate)
        {
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));

            try
            {
                using (var store = new X509Store(_storeName, _storeLocation))
                {
                    store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadWrite);
                    // Deleting a certificate that is not present changes nothing in the store, but
                    // the reload still runs.
                    if (store.Certificates.Contains(certificate))
                    {
                        store.Remove(certificate);
                    }
                }

                Interlocked.Exchange(ref _lastReloadUtcTicks, 0);
                ReloadAllCertificates();
            }
            catch (Exception ex)
            {
                _logger.Error($"WindowsCertificateStore: DeleteCertificate failed. Message: {ex.Message}.", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds four case-insensitive dictionaries. Where several certificates share a key, the
        /// one with the latest NotAfter wins, whatever their order. For example, if two server
        /// certificates share an issued-to/issued-by key and the second expires later, the second
        /// replaces the first.
        /// </summary>
        private Snapshot BuildSnapshot(List<X509Certificate2> certs)
        {
            var rootLookup = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
            var serverAuthIssuedToIssuedByLookup = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
            var serverAuthSubjectNameLookup = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
            var providerLookup = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

            var now = DateTime.UtcNow;

            // Roots always come from the CurrentUser Root store, whichever store this instance
            // reads. Entries with an empty thumbprint are skipped, and for a repeated thumbprint
            // the first one is kept.
            var rootCertificates = GetRootCertificates();
            foreach (var root in rootCertificates)
            {
                var th = root.Thumbprint;
                if (string.IsNullOrEmpty(th)) continue;
                if (!rootLookup.ContainsKey(th))
                {
                    rootLookup[th] = root;
                }
            }

            var certArray = certs.ToArray();
            foreach (var cert in certArray)
            {
                try
                {
                    // The details supply the subject name for the server index and the provider
                    // and office numbers for the provider index.
                    var details = CertificateHelper.GetCertificateDetails(cert);

                    // ServerAuthentication indexes
                    if (CertificateUsage.IsServerCertificate(cert))
                    {
                        var issuedTo = ParseName(cert.SubjectName?.Name);
                        var issuedBy = ParseName(cert.IssuerName?.Name);
                        var key = MakeIssuedToIssuedBy(issuedTo, issuedBy);

                        if (!serverAuthIssuedToIssuedByLookup.TryGetValue(key, out var existing) || cert.NotAfter > existing.NotAfter)
                        {
                            serverAuthIssuedToIssuedByLookup[key] = cert;
                        }

                        var subjectName = details?.Name;
                        if (!string.IsNullOrWhiteSpace(subjectName))
                        {
                            if (!serverAuthSubjectNameLookup.TryGetValue(subjectName, out var existingSubject) || cert.NotAfter > existingSubject.NotAfter)
                            {
                                serverAuthSubjectNameLookup[subjectName] = cert;
                            }
                        }
                    }

                    // Provider indexes
                    if (cert.HasPrivateKey && cert.NotBefore.ToUniversalTime() < now && cert.NotAfter.ToUniversalTime() >= now && !ExtensionMethods.IsNullOrWhiteSpace(details.ProviderNumber) && !ExtensionMethods.IsNullOrWhiteSpace(details.OfficeNumber))
                    {
                        // Reached only for certificates that have a private key, are valid now in
                        // UTC (NotBefore before now, NotAfter at or after now) and have non-blank
                        // provider and office numbers.
                        var issuer = NormalizeIssuer(cert.Issuer);
                        var providerKey = MakeProviderKey(details.ProviderNumber, details.OfficeNumber, issuer);
                        if (!providerLookup.TryGetValue(providerKey, out var existingProvider) || cert.NotAfter > existingProvider.NotAfter)
                        {
                            providerLookup[providerKey] = cert;
                        }
                    }
                }
                catch
                {
                    // ignore cert parse errors; skip
                }
            }

            // A certificate whose indexing threw is missing from the lookups but still appears in
            // the full array.
            return new Snapshot(
                certArray,
                rootLookup,
                serverAuthIssuedToIssuedByLookup,
                serverAuthSubjectNameLookup,
                providerLookup
            );
        }

        /// <summary>
        /// Trims the issuer and drops a single leading "CN=", compared case-insensitively. For
        /// example, "  cn=Test CA, O=Org " becomes "Test CA, O=Org", and "CN = Test" stays
        /// unchanged. A null or blank issuer gives an empty string.
        /// </summary>
        private static string NormalizeIssuer(string issuer)
        {
            if (string.IsNullOrWhiteSpace(issuer)) return string.Empty;
            issuer = issuer.Trim();

            // Strip a leading "CN=" prefix
            if (issuer.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                issuer = issuer.Substring(3).Trim();

            return issuer;
        }

        /// <summary>
        /// Any failure is logged and rethrown, which makes the whole reload fail.
        /// </summary>
        private List<X509Certificate2> GetRootCertificates()
        {
            try
            {
                var rootCertificates = new List<X509Certificate2>();
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.OpenExistingOnly);
                    foreach (var cert in store.Certificates)
                    {
                        rootCertificates.Add(new X509Certificate2(cert));
                    }
                }
                return rootCertificates;
            }
            catch (Exception ex)
            {
                _logger.Error($"WindowsCertificateStore: GetRootCertificates failed. Message: {ex.Message}.", ex);
                throw;
            }
        }
    }
}

/*
 * Keeps a refreshed in-memory view of the certificates in a Java keystore file and makes changes
 * to that file. Every keystore read and write runs the keytool command and parses its text output.
 * ReloadAllCertificates lists the entries and reuses cached certificates whose listing lines are
 * unchanged. It exports the others through temporary files in a TempCerts folder, then publishes a
 * snapshot indexed by thumbprint, server name pair, certificate name and provider key. The add,
 * delete, import, rename and delete-alias methods run keytool and then request a reload, which the
 * time gate may skip unless add or delete have cleared the timestamp first. On the first
 * construction in a process, entries still self-signed by GenerateKeyPair are removed from the
 * keystore.
 */
using ZENLELIX.Common;
using ZENLELIX.Common.Logging;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;

namespace ALLALIX.Core.Certificate
{
    public class JavaCertificateStore : BaseCertificateStore
    {
        /// <summary>
        /// The same _password serves as store password, key password and password of every
        /// temporary PFX or PKCS12 file this class writes.
        /// </summary>
        private readonly string _keystoreFilePath;
        private readonly string _password;
        /// <summary>
        /// TempCerts under the application base directory; it holds short-lived PFX, P12, CER and
        /// CSR files, each named by a new GUID so concurrent operations do not collide.
        /// </summary>
        private readonly string _workingDirectory;

        /// <summary>
        /// Cached keystore entry. RawSubject is the full keytool -list line for the alias with its
        /// fingerprint line, and a reload compares it to decide whether the certificate must be
        /// fetched again.
        /// </summary>
        private sealed class AliasEntry
        {
            public AliasEntry(string rawSubject, X509Certificate2 cert)
            {
                RawSubject = rawSubject;
                Cert = cert;
            }
            public string RawSubject { get; }
            public X509Certificate2 Cert { get; }
        }

        /// <summary>
        /// UTC ticks of the last successful reload; 0 means never loaded or invalidated, which lets
        /// the next ReloadAllCertificates pass the time gate.
        /// </summary>
        private long _lastReloadUtcTicks;
        /// <summary>
        /// 1 while a reload runs, 0 otherwise; set by CompareExchange and cleared in the reload's
        /// finally block.
        /// </summary>
        private int _reloadInProgress;

        // alias => cached entry (subject + cert)
        private volatile Dictionary<string, AliasEntry> _aliasMap =
            new Dictionary<string, AliasEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Entry kinds recognized in keytool -list lines; the kind selects how
        /// FetchCertificateFromStore exports the certificate.
        /// </summary>
        internal enum CertType
        {
            PrivateKeyEntry,
            TrustedCertEntry
        };

        /// <summary>
        /// One entry of keytool -list output: the alias, the entry kind, and the whole line with the
        /// fingerprint line after it, which serves as the change marker.
        /// </summary>
        internal class CertDetail
        {
            public CertDetail(string alias, CertType certType, string rawSubject)
            {
                Alias = alias;
                CertType = certType;
                RawSubject = rawSubject;
            }
            public string Alias { get; }
            public CertType CertType { get; }
            public string RawSubject { get; }
        }

        /// <summary>
        /// The first reload always runs here because _lastReloadUtcTicks is still 0. A missing
        /// keystore file only logs a warning, while a failing keytool listing throws out of the
        /// constructor.
        /// </summary>
        public JavaCertificateStore(string keystoreFilePath, string password, Logger logger, int certificateReloadDelay = 60)
            : base(logger, certificateReloadDelay)
        {
            _keystoreFilePath = keystoreFilePath ?? throw new ArgumentNullException(nameof(keystoreFilePath));
            _password = password ?? throw new ArgumentNullException(nameof(password));

            _workingDirectory = Path.Combine(AppContext.BaseDirectory, "TempCerts");
            Directory.CreateDirectory(_workingDirectory);

            // The cleanup is static and guarded by a process-wide flag, so only the first instance
            // created in the process cleans up, whichever keystore path it was given.
            CleanupPrivateKeysOnlyOnce(keystoreFilePath, password, _workingDirectory, logger);

            ReloadAllCertificates();
        }

        // ---------------- ReloadAllCertificates ----------------

        private static readonly object PrivateKeysCleanupLock = new object();
        /// <summary>
        /// Checked once without the lock as a fast path, then again under PrivateKeysCleanupLock so
        /// two constructors racing do not both run the cleanup.
        /// </summary>
        private static bool privateKeysCleanedUp = false;

        /// <summary>
        /// Distinguished name given to key pairs made by GenerateKeyPair; CleanupPrivateKeys treats
        /// an entry whose first Issuer line contains it as a key pair still waiting for its signed
        /// certificate.
        /// </summary>
        private const string privateKeyIssuer = "O=Canadian Dental Association";

        /// <summary>
        /// If CleanupPrivateKeys throws, the flag stays false and the exception leaves the
        /// constructor, so the next instance tries again.
        /// </summary>
        private static void CleanupPrivateKeysOnlyOnce(string keyStorePath, string keyStorePassword, string workingDirectory, Logger logger)
        {
            if (privateKeysCleanedUp) return;

            lock (PrivateKeysCleanupLock)
            {
                if (privateKeysCleanedUp) return;
                CleanupPrivateKeys(keyStorePath, keyStorePassword, workingDirectory, logger);
                privateKeysCleanedUp = true;
                logger.Info("JavaCertificateStore: CleanupPrivateKeysOnlyOnce: Incomplete java certificates cleaned up.");
            }
        }

        /// <summary>
        /// Returns without work when the last reload is younger than _certificateReloadTtl or
        /// another thread is already reloading. Callers do not wait for that other reload, so right
        /// after a change they may still see the previous snapshot. On failure the timestamp is not
        /// updated, so the next call retries.
        /// </summary>
        public sealed override void ReloadAllCertificates()
        {
            long nowTicks = DateTime.UtcNow.Ticks;

            // TTL gate
            long last = Interlocked.Read(ref _lastReloadUtcTicks);
            // Example: with a TTL of 60 seconds, a call 30 seconds after a successful reload
            // returns here; a call after an invalidation (last = 0) always proceeds.
            if (last != 0 && (nowTicks - last) < _certificateReloadTtl.Ticks)
                return;

            // single-flight gate
            if (Interlocked.CompareExchange(ref _reloadInProgress, 1, 0) != 0)
                return;

            try
            {
                // If the file isn’t there yet, skip quietly
                if (!File.Exists(_keystoreFilePath))
                {
                    _logger.Warn($"JavaCertificateStore: JKS not found at {_keystoreFilePath}. Skipping reload.");
                    // The timestamp is left unchanged, so each later call checks for the file
                    // again.
                    return;
                }

                var aliases = GetCertDetailsFromJks(_keystoreFilePath, _password); // keytool -list
                if (aliases.Count == 0)
                {
                    // An empty listing clears the cache as well as the snapshot, so entries that
                    // reappear later are exported fresh.
                    PublishSnapshot(Snapshot.Empty);
                    _aliasMap = new Dictionary<string, AliasEntry>(StringComparer.OrdinalIgnoreCase);
                    Interlocked.Exchange(ref _lastReloadUtcTicks, nowTicks);
                    return;
                }

                // Rebuilt from scratch on each reload, so aliases no longer listed drop out of
                // both the cache and the snapshot.
                var newMap = new Dictionary<string, AliasEntry>(StringComparer.OrdinalIgnoreCase);
                // Captured once so the whole loop compares against one consistent map, since
                // _aliasMap is only ever replaced as a whole reference.
                var oldMap = _aliasMap; // snapshot of previous

                // For each alias, reuse if RawSubject unchanged; otherwise fetch real cert and cache
                int i = 0;
                while (i < aliases.Count)
                {
                    var ad = aliases[i];

                    // Reusing the entry when the -list lines are unchanged avoids a keytool export
                    // per alias. The ordinal comparison makes any textual change cause a fetch.
                    if (oldMap.TryGetValue(ad.Alias, out var oldEntry) &&
                        string.Equals(oldEntry.RawSubject, ad.RawSubject, StringComparison.Ordinal))
                    {
                        // entry unchanged → reuse immediately
                        newMap[ad.Alias] = oldEntry;
                    }
                    else
                    {
                        // A null result leaves the alias out of the new map and the snapshot;
                        // because it is then absent from the cache, the next reload tries the
                        // export again.
                        var cert = FetchCertificateFromStore(ad); // export from JKS (PFX)
                        if (cert != null)
                            newMap[ad.Alias] = new AliasEntry(ad.RawSubject, cert);
                    }

                    i++;
                }

                // Atomically swap the alias map
                _aliasMap = newMap;

                // Build snapshot from the new alias map (actual certs)
                var certs = new List<X509Certificate2>(newMap.Count);
                foreach (var kvp in newMap)
                    certs.Add(kvp.Value.Cert);

                // The snapshot is built only from certificates that were exported or reused, not
                // from the raw listing.
                PublishSnapshot(BuildSnapshot(certs));
                // Stamped with the time taken at the start of the call, so the TTL counts from
                // when this reload began.
                Interlocked.Exchange(ref _lastReloadUtcTicks, nowTicks);
            }
            catch (Exception e)
            {
                _logger.Warn($"JavaCertificateStore: ReloadAllCertificates failed. Message: {e.Message}.", e);
                throw;
            }
            finally
            {
                // Cleared on every path, including early returns and exceptions, so a failed
                // reload never blocks later ones.
                Volatile.Write(ref _reloadInProgress, 0);
            }
        }

        /// <summary>
        /// Derives the keystore alias from the certificate, writes the certificate with keytool,
        /// then invalidates the TTL and reloads. Exceptions are logged and rethrown, and in that
        /// case no reload happens.
        /// </summary>
        public sealed override void AddCertificate(X509Certificate2 certificate, bool overwrite = false)
        {
            try
            {
                var certDetail = CertificateHelper.GetCertificateDetails(certificate);

                string alias;
                // Only labels log messages; any platform other than Linux is logged as OSX.
                string os = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" : "OSX";
                // The first case maps to cdarootca and the next two to cdaca, deleting that alias
                // first so the entry is replaced. Other certificates use
                // ProviderNumber-OfficeNumber when both are set (123456 and 01 give "123456-01"),
                // otherwise the certificate Name.
                switch (certDetail.Name)
                {
                    case "CanDentAssocROOTCA":
                        alias = "cdarootca";
                        DeleteAlias(alias);
                        break;
                    case "CanDentAssocCA":
                    case "CanDentAssocTestCA":
                        alias = "cdaca";
                        DeleteAlias(alias);
                        break;
                    default:
                        {
                            alias = (!string.IsNullOrWhiteSpace(certDetail.ProviderNumber) && !string.IsNullOrWhiteSpace(certDetail.OfficeNumber))
                                ? certDetail.ProviderNumber + "-" + certDetail.OfficeNumber
                                : certDetail.Name;
                        }
                        break;
                }

                // A certificate with a private key goes through a temporary PFX and keytool
                // -importkeystore; one without goes in through ImportSignedKey.
                if (certificate.HasPrivateKey)
                {
                    // Exported with the store password so keytool can open the temporary PFX with
                    // the same -srcstorepass.
                    byte[] certData = certificate.Export(X509ContentType.Pfx, _password);
                    string workingAlias = "";
                    string p12Name = $"{Guid.NewGuid()}.pfx";
                    string tempFile = Path.Combine(_workingDirectory, p12Name);
                    File.WriteAllBytes(tempFile, certData);

                    // The temporary PFX is listed to learn the alias it holds, and the import's
                    // source alias is picked from that listing.
                    var aliases = GetCertDetailsFromJks(tempFile, _password);
                    if (!aliases.Any())
                    {
                        // With no listed aliases the source alias falls back to "1".
                        workingAlias = "1";
                        _logger.Info($"{os} - AddCertificate: No Alias returned, using '{workingAlias}' as an alias");
                    }
                    else if (aliases.Count == 1)
                    {
                        workingAlias = aliases.First().Alias;
                        _logger.Info($"{os} - AddCertificate: One Alias returned, using '{workingAlias}' as an alias");
                    }
                    else
                    {
                        // With several aliases, the last one whose name does not contain the
                        // target alias is used; if every one contains it, workingAlias stays
                        // empty.
                        foreach (var ad in aliases)
                        {
                            if (!ad.Alias.Contains(alias))
                            {
                                workingAlias = ad.Alias;
                                _logger.Info($"{os} - AddCertificate: {aliases.Count} Aliases returned, using '{workingAlias}' as an alias");
                            }
                        }
                    }

                    // Clears the alias derived from ProviderNumber-OfficeNumber or Name before
                    // importing; for the CA cases the fixed alias was already deleted above.
                    DeleteCertificate(certificate);

                    // Copies the chosen source alias from the PKCS12 file into the JKS under the
                    // target alias. The exit code is not checked, so a failed import shows only in
                    // the debug output.
                    RunProcess("keytool",
                        $"-importkeystore " +
                        $"-srckeystore \"{tempFile}\" " +
                        $"-srcstorepass \"{EscapeArg(_password)}\" " +
                        $"-srcstoretype pkcs12 " +
                        $"-destkeystore \"{EscapeArg(_keystoreFilePath)}\" " +
                        $"-deststorepass \"{EscapeArg(_password)}\" " +
                        $"-deststoretype jks " +
                        $"-srcalias \"{EscapeArg(workingAlias)}\" " +
                        $"-destalias \"{EscapeArg(alias)}\" " +
                        $"-noprompt",
                        AppContext.BaseDirectory, 15000, out var stdout, out var stderr);

                    if (!string.IsNullOrWhiteSpace(stdout))
                    {
                        _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Output: {stdout}");
                    }
                    if (!string.IsNullOrWhiteSpace(stderr))
                    {
                        _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Error: {stderr}");
                    }
                    // Removes the temporary PFX, which holds the private key, once the import has
                    // run.
                    File.Delete(tempFile);
                }
                else
                {
                    // ImportSignedKey also reloads, but that reload may be skipped by the TTL; the
                    // invalidation below forces it.
                    ImportSignedKey(alias, certificate);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"JavaCertificateStore: Exception occurred in AddCertificate method. Message: {e.Message}.", e);
                throw;
            }

            // Invalidate TTL and reload snapshot/caches
            Interlocked.Exchange(ref _lastReloadUtcTicks, 0);
            // Clearing the timestamp makes this reload run now unless another reload is already in
            // progress.
            ReloadAllCertificates();
        }

        /// <summary>
        /// The store name and location are not used; the certificate always goes to the keystore
        /// file.
        /// </summary>
        public sealed override void AddCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation, bool overwrite = false) => AddCertificate(certificate, overwrite);

        /// <summary>
        /// Uses the same provider-office-or-Name rule as the default case of AddCertificate, not
        /// its fixed CA aliases.
        /// </summary>
        public sealed override void DeleteCertificate(X509Certificate2 certificate)
        {
            var certDetail = CertificateHelper.GetCertificateDetails(certificate);
            string alias = (!string.IsNullOrWhiteSpace(certDetail.ProviderNumber) && !string.IsNullOrWhiteSpace(certDetail.OfficeNumber))
                ? certDetail.ProviderNumber + "-" + certDetail.OfficeNumber
                : certDetail.Name;

            DeleteAlias(alias);

            // Invalidate and reload after DeleteAlias, whose own reload may have been skipped by
            // the TTL.
            Interlocked.Exchange(ref _lastReloadUtcTicks, 0);
            ReloadAllCertificates();
        }

        // ---------------- Snapshot build ----------------

        private Snapshot BuildSnapshot(List<X509Certificate2> certs)
        {
            // All
            var all = certs.ToArray();

            // Thumbprint map
            var byThumb = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

            // issuedTo|issuedBy map → choose longest-lived cert for that name pair
            var serverByName = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

            // canonical cert Name map (e.g., CanDentAssocCA) → longest-lived server cert
            var serverByCertName = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

            // ProviderNumber-OfficeNumber map → cert accessible by Name or ProviderNumber-OfficeNumber
            var clientByProvider = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
            // One instant for the whole pass, so every client certificate's validity is judged
            // against the same time.
            DateTime now = DateTime.UtcNow;

            foreach (var cert in all)
            {
                try
                {
                    var infoCert = CertificateHelper.GetCertificateDetails(cert);

                    var t = cert.Thumbprint;
                    // The first certificate with a given thumbprint wins; duplicates stored under
                    // other aliases stay in All but not here.
                    if (!string.IsNullOrEmpty(t) && !byThumb.ContainsKey(t))
                    {
                        byThumb[t] = cert;
                    }

                    // Server certificates are indexed twice, by parsed subject/issuer pair and by
                    // certificate Name. In both maps only NotAfter is compared and the latest
                    // wins, with no check of the validity window.
                    if (CertificateUsage.IsServerCertificate(cert))
                    {
                        string subject = ParseName(cert.SubjectName?.Name);
                        string issuer = ParseName(cert.IssuerName?.Name);
                        string key = MakeIssuedToIssuedBy(subject, issuer);

                        if (!serverByName.TryGetValue(key, out var cur) || cert.NotAfter > cur.NotAfter)
                            serverByName[key] = cert;

                        var certName = infoCert?.Name;
                        if (!string.IsNullOrWhiteSpace(certName))
                        {
                            if (!serverByCertName.TryGetValue(certName, out var curCert) || cert.NotAfter > curCert.NotAfter)
                                serverByCertName[certName] = cert;
                        }
                    }

                    // Only client certificates with a private key, inside their validity window
                    // now, and with both ProviderNumber and OfficeNumber are indexed.
                    if (CertificateUsage.IsClientCertificate(cert)
                        && cert.HasPrivateKey
                        && cert.NotBefore.ToUniversalTime() < now
                        && cert.NotAfter.ToUniversalTime() >= now
                        && !string.IsNullOrWhiteSpace(infoCert?.ProviderNumber)
                        && !string.IsNullOrWhiteSpace(infoCert?.OfficeNumber)
                        )
                    {
                        string issuerValue = cert.Issuer ?? string.Empty;
                        // Example: an Issuer of "CN=Some CA, O=Org" becomes "Some CA, O=Org"; an
                        // Issuer not starting with CN= is used whole.
                        if (issuerValue.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                            issuerValue = issuerValue.Substring(3).Trim();

                        var key = MakeProviderKey(infoCert.ProviderNumber, infoCert.OfficeNumber, issuerValue);
                        
                        // Among certificates sharing provider, office and issuer, the one with the
                        // latest NotAfter wins.
                        if (!clientByProvider.TryGetValue(key, out var curCert) || cert.NotAfter > curCert.NotAfter)
                            clientByProvider[key] = cert;
                    }
                }
                catch
                {
                    // If parsing cert details fails, cert still appears in All and ByThumbprint.
                }
            }

            return new Snapshot(all, byThumb, serverByName, serverByCertName, clientByProvider);
        }

        // ---------------- JAVA-SPECIFIC OPERATIONS ----------------

        public void GenerateKeyPair(string alias)
        {
            try
            {
                // Creates a self-signed RSA 2048-bit key pair valid for 365 days, with
                // privateKeyIssuer as its name and the store password as key password. Until a
                // signed reply replaces it, CleanupPrivateKeys deletes it at the first
                // construction in a later process. The exit code is not checked, and no reload
                // follows.
                RunProcess("keytool",
                                $"-genkey " +
                                $"-dname \"{privateKeyIssuer}\" " +
                                $"-alias \"{EscapeArg(alias)}\" " +
                                $"-keypass \"{EscapeArg(_password)}\" " +
                                $"-keystore \"{EscapeArg(_keystoreFilePath)}\" " +
                                $"-storepass \"{EscapeArg(_password)}\" " +
                                $"-validity 365 " +
                                $"-keyalg RSA " +
                                $"-keysize 2048 " +
                                $"-noprompt",
                                _workingDirectory, 15000, out var stdout, out var stderr);

                if (!string.IsNullOrWhiteSpace(stdout))
                {
                    _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Output: {stdout}");
                }
                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Error: {stderr}");
                }
            }
            catch (Exception e)
            {
                _logger.Warn($"JavaCertificateStore: Exception occurred in GenerateCertificateRequest method. Message: {e.Message}.", e);
                throw;
            }
        }

        /// <summary>
        /// Produces a certificate request for the key pair under the alias and returns its Base64
        /// body as one string: the BEGIN and END lines are dropped and the remaining lines are
        /// joined without line breaks.
        /// </summary>
        public string GenerateKeySigningRequest(string alias)
        {
            try
            {
                string fileName = Guid.NewGuid() + ".csr";
                string filePath = Path.Combine(_workingDirectory, fileName);

                RunProcess("keytool",
                                $@"-certreq -alias ""{EscapeArg(alias)}"" -file ""{filePath}"" -keystore ""{EscapeArg(_keystoreFilePath)}"" -storepass ""{EscapeArg(_password)}"" -keypass ""{EscapeArg(_password)}"" -noprompt",
                                _workingDirectory, 15000, out var stdout, out var stderr);

                // Success is judged by the request file existing, not by keytool's exit code.
                if (!File.Exists(filePath))
                {
                    _logger.Error($"Error in generating certificate request. KEYTOOL OUTPUT: {stdout}, KEYTOOL ERROR: {stderr}");
                    throw new Exception($"Error in generating certificate request. KEYTOOL OUTPUT: {stdout}, KEYTOOL ERROR: {stderr}");
                }

                var request = new StringBuilder();
                foreach (var line in File.ReadLines(filePath))
                {
                    if (!line.StartsWith("-----BEGIN NEW CERTIFICATE REQUEST-----") &&
                        !line.StartsWith("-----END NEW CERTIFICATE REQUEST-----"))
                    {
                        request.Append(line);
                    }
                }
                File.Delete(filePath);
                return request.ToString();
            }
            catch (Exception e)
            {
                _logger.Error($"JavaCertificateStore: Exception occurred in GenerateKeySigningRequest method. Message: {e.Message}.", e);
                throw;
            }
        }

        /// <summary>
        /// Writes the certificate in DER form to a temporary file and imports it under the alias
        /// with -trustcacerts. When the alias already holds a matching key pair, keytool installs
        /// it as that key's certificate reply; otherwise it becomes a trusted entry. Returns true
        /// or throws.
        /// </summary>
        public bool ImportSignedKey(string alias, X509Certificate2 cert)
        {
            try
            {
                string fileName = Guid.NewGuid().ToString();
                string filePath = Path.Combine(_workingDirectory, fileName);
                byte[] certData = cert.Export(X509ContentType.Cert, _password);
                File.WriteAllBytes(filePath, certData);

                RunProcess("keytool",
                                $@"-import -alias ""{EscapeArg(alias)}"" -file ""{filePath}"" -keystore ""{EscapeArg(_keystoreFilePath)}"" -storepass ""{EscapeArg(_password)}"" -keypass ""{EscapeArg(_password)}"" -noprompt -trustcacerts",
                                _workingDirectory, 15000, out var stdout, out var stderr);

                if (!string.IsNullOrWhiteSpace(stdout))
                {
                    _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Output: {stdout}");
                }
                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Error: {stderr}");
                }
                File.Delete(filePath);

                // This reload is TTL-gated and may be skipped, which is why AddCertificate
                // invalidates the TTL afterwards.
                ReloadAllCertificates();
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"JavaCertificateStore: Exception occurred in ImportSignedKey method. Message: {e.Message}.", e);
                throw;
            }
        }

        /// <summary>
        /// Renames an alias with keytool -changealias; the exit code is not checked, so a missing
        /// source alias shows only in the debug log.
        /// </summary>
        public void UpdateKeyAlias(string currentKeyAlias, string newKeyAlias)
        {
            try
            {
                RunProcess("keytool",
                                $"-changealias -alias \"{EscapeArg(currentKeyAlias)}\" -destalias \"{EscapeArg(newKeyAlias)}\" -keypass \"{EscapeArg(_password)}\" -keystore \"{EscapeArg(_keystoreFilePath)}\" -storepass \"{EscapeArg(_password)}\" -noprompt",
                                _workingDirectory, 15000, out var stdout, out var stderr);

                if (!string.IsNullOrWhiteSpace(stdout))
                {
                    _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Output: {stdout}");
                }
                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Error: {stderr}");
                }

                // Once a reload actually runs, the new name is not in the cache, so its
                // certificate is exported again.
                ReloadAllCertificates();
            }
            catch (Exception e)
            {
                _logger.Error($"JavaCertificateStore: Exception occurred in UpdateKeyAlias method. Message: {e.Message}.", e);
                throw;
            }
        }

        /// <summary>
        /// keytool's exit code is ignored, so deleting an alias that does not exist does not throw;
        /// exceptions come only from starting keytool or from the timeout.
        /// </summary>
        public void DeleteAlias(string alias)
        {
            try
            {
                RunProcess("keytool",
                                $"-delete -noprompt -alias \"{EscapeArg(alias)}\" -keystore \"{EscapeArg(_keystoreFilePath)}\" -storepass \"{EscapeArg(_password)}\"",
                                AppContext.BaseDirectory, 15000, out var stdout, out var stderr);

                if (!string.IsNullOrWhiteSpace(stdout))
                {
                    _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Output: {stdout}");
                }
                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    _logger.Debug($"JavaCertificateStore: GenerateKeyPair - Error: {stderr}");
                }

                // TTL-gated like the other changes; the deleted alias leaves the snapshot at the
                // next reload that runs.
                ReloadAllCertificates();
            }
            catch (Exception e)
            {
                _logger.Warn($"JavaCertificateStore: Exception occurred in DeleteAlias method. Message: {e.Message}.", e);
                throw;
            }
        }

        // ---------------- Helpers ----------------

        // Escapes a value for use inside a double-quoted command-line argument
        private static string EscapeArg(string value)
        {
            // Null or empty values pass through unchanged.
            if (string.IsNullOrEmpty(value))
                return value;
            // Each double quote gets a backslash and any backslashes right before it are doubled,
            // so a"b becomes a\"b and a\"b becomes a\\\"b.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote the caller
            // adds: C:\dir\ becomes C:\dir\\.
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        /// <summary>
        /// Runs a process and captures its output. The exit code is returned; only the listing
        /// checks it. It throws TimeoutException if the process runs past timeoutMs.
        /// </summary>
        private static int RunProcess(string fileName, string args, string workingDir, int timeoutMs, out string stdout, out string stderr)
        {
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(fileName)
                {
                    Arguments = args,
                    WorkingDirectory = workingDir,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                p.Start();
                // Both streams are read to their end before waiting, so the timeout applies to the
                // wait that follows once keytool has closed its output.
                stdout = p.StandardOutput.ReadToEnd();
                stderr = p.StandardError.ReadToEnd();

                if (!p.WaitForExit(timeoutMs))
                {
                    // A failed Kill is ignored so the TimeoutException is still thrown.
                    try { p.Kill(); } catch { }
                    throw new TimeoutException($"{fileName} timed out.");
                }
                // Callers other than the listing discard this value.
                return p.ExitCode;
            }
        }

        // Exports one cert for the given JKS alias to a temp file, reads it, and deletes it
        private X509Certificate2 FetchCertificateFromStore(CertDetail certDetail)
        {
            // Set before each export so the finally block deletes whichever temporary file was
            // made, whether the method returns a certificate, returns null or fails.
            string tempFile = null;
            try
            {
                if (certDetail.CertType == CertType.TrustedCertEntry)
                {
                    // CER export: cheap and fast
                    var fileName = Guid.NewGuid() + ".cer";
                    tempFile = Path.Combine(_workingDirectory, fileName);

                    string args = $"-exportcert -keystore \"{EscapeArg(_keystoreFilePath)}\" -file \"{tempFile}\" -alias \"{EscapeArg(certDetail.Alias)}\" -storepass \"{EscapeArg(_password)}\" -noprompt";
                    RunProcess("keytool", args, _workingDirectory, 15000, out _, out _);

                    // keytool's exit code is ignored; a missing output file is treated as failure.
                    if (!File.Exists(tempFile))
                        return null;

                    // CER has no chain; this is enough for thumbprint/SAN/EKU checks and for the snapshot
                    return new X509Certificate2(tempFile);
                }

                // PrivateKeyEntry: export full chain as PKCS12 for that alias, then read with BouncyCastle
                var p12Name = Guid.NewGuid() + ".p12";
                tempFile = Path.Combine(_workingDirectory, p12Name);

                // The destination is the bare file name, which keytool resolves against
                // _workingDirectory passed to RunProcess, so the file lands at tempFile.
                string export = $"-importkeystore -srckeystore \"{EscapeArg(_keystoreFilePath)}\" -destkeystore \"{p12Name}\" "
                                + $"-srcalias \"{EscapeArg(certDetail.Alias)}\" -srckeypass \"{EscapeArg(_password)}\" -destkeypass \"{EscapeArg(_password)}\" "
                                + $"-srcstorepass \"{EscapeArg(_password)}\" -deststorepass \"{EscapeArg(_password)}\" -srcstoretype JKS -deststoretype PKCS12 -noprompt";

                RunProcess("keytool", export, _workingDirectory, 15000, out _, out _);

                if (!File.Exists(tempFile))
                    return null;

                using (var fs = File.OpenRead(tempFile))
                {
                    // Opened with the store password, which the export above also used as the
                    // destination store and key password.
                    var store = new Pkcs12Store(fs, _password.ToCharArray());

                    foreach (string storedAlias in store.Aliases)
                    {
                        // Matched ignoring case, like the case-insensitive alias map.
                        if (!string.Equals(storedAlias, certDetail.Alias, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var entry = store.GetCertificate(storedAlias);

                        // Build a PFX containing only this entry and its chain, then open via X509Certificate2
                        var outStore = new Pkcs12Store();
                        outStore.SetCertificateEntry(storedAlias, entry);
                        outStore.SetKeyEntry(
                            storedAlias,
                            store.GetKey(storedAlias),
                            store.GetCertificateChain(storedAlias)
                        );

                        using (var ms = new MemoryStream())
                        {
                            outStore.Save(ms, _password.ToCharArray(), new SecureRandom());
                            return new X509Certificate2(ms.ToArray(), _password, X509KeyStorageFlags.Exportable);
                        }
                    }
                }
                // Reached when no alias in the exported file matches.
                return null;
            }
            catch
            {
                // Any failure yields null, which the reload treats as a certificate to skip now
                // and retry next time.
                return null;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempFile))
                {
                    try { File.Delete(tempFile); } catch { }
                }
            }
        }

        /// <summary>
        /// Parses plain keytool -list output. Only lines holding the entry-type marker count. The
        /// alias is the text before the first ", ", so an alias that itself contains ", " would be
        /// cut short. A listing that keytool fails throws, rather than reading as an empty store.
        /// </summary>
        private List<CertDetail> GetCertDetailsFromJks(string keyStorePath, string password)
        {
            var aliases = new List<CertDetail>();
            if (RunProcess("keytool", $"-list -keystore \"{EscapeArg(keyStorePath)}\" -storepass \"{EscapeArg(password)}\"",
                       AppContext.BaseDirectory, 15000, out var stdout, out var stderr) != 0)
                throw new Exception($"keytool -list failed. KEYTOOL OUTPUT: {stdout}, KEYTOOL ERROR: {stderr}");

            var lines = stdout.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // The fingerprint on the next line is part of the change marker, so a certificate
                // replaced on the day it was listed is seen as changed.
                string rawSubject = i + 1 < lines.Length ? line + " " + lines[i + 1] : line;
                // Example: a line "cdaca, <date>, trustedCertEntry," yields alias "cdaca" with
                // kind TrustedCertEntry.
                if (line.Contains("PrivateKeyEntry"))
                {
                    string alias = line.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)[0];
                    aliases.Add(new CertDetail(alias, CertType.PrivateKeyEntry, rawSubject));
                }
                else if (line.Contains("trustedCertEntry"))
                {
                    string alias = line.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)[0];
                    aliases.Add(new CertDetail(alias, CertType.TrustedCertEntry, rawSubject));
                }
            }
            // Header lines of the listing carry no marker and are skipped, so an empty store gives
            // an empty list.
            return aliases;
        }

        /// <summary>
        /// Lists the keystore verbosely and deletes each alias whose first Issuer line after its
        /// "Alias name:" line contains privateKeyIssuer. The listing's exit code is not checked,
        /// while a timeout throws to the caller.
        /// </summary>
        private static void CleanupPrivateKeys(string keystoreFilePath, string keystorePassword, string workingDirectory, Logger logger)
        {
            string args = $"-list -v -keystore \"{EscapeArg(keystoreFilePath)}\" -storepass \"{EscapeArg(keystorePassword)}\"";

            RunProcess("keytool", args, workingDirectory, 15000, out string stdout, out string stderr);

            if (!string.IsNullOrWhiteSpace(stdout))
            {
                logger.Debug($"JavaCertificateStore: CleanupPrivateKeys - Output: {stdout}");
            }
            if (!string.IsNullOrWhiteSpace(stderr))
            {
                logger.Debug($"JavaCertificateStore: CleanupPrivateKeys - Error: {stderr}");
            }

            // Null between entries; only the Issuer line that follows an alias header is looked
            // at.
            string currentPrivateKeyAlias = null;

            var lines = stdout.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in lines)
            {
                // Track which private-key entry we're currently in
                if (rawLine.StartsWith("Alias name:"))
                {
                    currentPrivateKeyAlias = rawLine.Substring("Alias name:".Length).Trim();
                    continue;
                }

                if (currentPrivateKeyAlias is null)
                    continue;

                // Only accept the Issuer line *within the current entry block*
                // Use TrimStart to tolerate indentation in keytool output
                if (!rawLine.TrimStart().StartsWith("Issuer:", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Example: an entry made by GenerateKeyPair has an Issuer line containing
                // privateKeyIssuer and is deleted; one whose signed certificate was imported has a
                // different issuer and is kept.
                if (rawLine.IndexOf(privateKeyIssuer, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        RunProcess("keytool", $"-delete -noprompt -alias \"{EscapeArg(currentPrivateKeyAlias)}\" -keystore \"{EscapeArg(keystoreFilePath)}\" -storepass \"{EscapeArg(keystorePassword)}\"",
                            AppContext.BaseDirectory, 15000, out var stdout1, out var stderr1);

                        if (!string.IsNullOrWhiteSpace(stdout1))
                        {
                            logger.Debug($"JavaCertificateStore: Deleting PrivateKey Alias: {currentPrivateKeyAlias} - Output: {stdout1}");
                        }
                        if (!string.IsNullOrWhiteSpace(stderr1))
                        {
                            logger.Debug($"JavaCertificateStore: Deleting PrivateKey Alias: {currentPrivateKeyAlias} - Error: {stderr1}");
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed delete is logged and the scan goes on with the next entry.
                        logger.Error($"JavaCertificateStore: CleanupPrivateKeys - Exception occurred when deleting Privatekey Alias: {currentPrivateKeyAlias}. Message: {e.Message}", e);
                    }
                }
                // Reset after the first Issuer line, so Issuer lines of later certificates in the
                // same entry's chain cannot trigger a delete.
                currentPrivateKeyAlias = null; // we’ve evaluated this entry’s Issuer; move on
            }
        }
    }
}

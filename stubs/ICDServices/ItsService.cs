// Stand-in for ITS (payloads and error reports, kept in its data folder), the NCPL service (the
// carrier list of its data file ncpl.json) and RLI (identity tokens, kept in its data folder).
using System.IO;
using Newtonsoft.Json.Linq;

namespace ICDServices
{
    public static class ItsService
    {
        public static void Register(ServicesHost host)
        {
            host.Map("ITS", "/api/StorePayload", (context, body) =>
            {
                host.Keep("its-payloads.log", body);
                return Hashes(host);
            });
            host.Map("ITS", "/api/StoreException", (context, body) =>
            {
                host.Keep("its-exceptions.log", body);
                return Hashes(host);
            });
            host.Map("ITS", "/api/GetNCPLBackupId", (context, body) => new JObject { ["n-cpl_backup_id"] = host.Settings.NcplBackupId });

            host.Map("NCPL", "/api/NCPL", (context, body) =>
            {
                host.Keep("ncpl-requests.log", body);
                // A backup list that ITS named is served when the data folder holds it.
                var backupId = (int?)JObject.Parse(body)["n-cpl_backup_id"] ?? 0;
                var name = backupId > 0 && File.Exists(host.DataFile($"ncpl-backup-{backupId}.json")) ? $"ncpl-backup-{backupId}.json" : "ncpl.json";
                var hash = host.Hash(name);
                var answer = new JObject { ["n-cpl_hash"] = hash };
                if (!string.Equals((string)JObject.Parse(body)["n-cpl_hash"], hash, System.StringComparison.OrdinalIgnoreCase))
                    answer["data"] = JToken.Parse(File.ReadAllText(host.DataFile(name)));
                return answer;
            });

            host.Map("RLI", "/api/SubmitTokens", (context, body) =>
            {
                host.Keep("rli-tokens.log", body);
                return new { Received = true };
            });
        }

        private static JObject Hashes(ServicesHost host) => new JObject
        {
            ["n-cpl_hash"] = host.Hash("ncpl.json"),
            ["errorCodeDetails_hash"] = host.Hash("errorcodedetails.json"),
            ["n-cpl_backup_id"] = host.Settings.NcplBackupId
        };
    }
}

/*
 * Builds a downloadable zip of a Zendesk app from the plugin's app source folder, tailored to one
 * store URL. BuildPackageAsync parses the URL through GetStoreAddress, walks the folder's files in
 * a fixed order, and rewrites manifest.json through BuildManifest and the JavaScript under assets/
 * by token replacement. All other files are copied unchanged. ZendeskConnection holds a Zendesk
 * account's credentials and derives its URLs, its readiness checks and a hashed account key from
 * them.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    public class ZendeskAppPackageService
    {
        private const string HostToken = "__STORE_DOMAIN__";
        private const string VersionToken = "__APP_VERSION__";
        private readonly INopFileProvider _fileProvider;

        public ZendeskAppPackageService(INopFileProvider fileProvider)
        {
            _fileProvider = fileProvider;
        }

        /// <summary>
        /// The version token is replaced in the raw text before parsing. Parameters named
        /// storeAddress, agentOrdersToShow and orderNumberFieldId get values, and all other
        /// parameters are left as they are. A missing parameters array is treated as empty.
        /// </summary>
        protected virtual string BuildManifest(string template, string storeHost, string storeAddress, ZendeskSettings settings)
        {
            var manifest = JObject.Parse(template.Replace(VersionToken, ZendeskDefaults.AppVersion));
            manifest["domain"] = new JArray(storeHost);

            foreach (var parameter in (manifest["parameters"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var name = parameter.Value<string>("name");
                if (name == "storeAddress")
                {
                    parameter["value"] = storeAddress;
                    continue;
                }

                if (name == "agentOrdersToShow")
                {
                    // Keeps the count between 1 and MaxAgentOrders, so a setting of 0 is written
                    // as 1.
                    parameter["value"] = Math.Clamp(settings.AgentOrdersToShow, 1, ZendeskDefaults.MaxAgentOrders);
                    continue;
                }

                if (name != "orderNumberFieldId")
                    continue;

                // A field id of zero or less removes any value from the template, so no invalid id
                // is written.
                if (settings.OrderNumberTicketFieldId > 0)
                    parameter["value"] = settings.OrderNumberTicketFieldId;
                else
                    parameter.Remove("value");
            }

            return manifest.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Returns the bare host for the manifest domain, and a host with port and path for the app
        /// to call. For a URL with port 8443 and path /store/, this gives the host plus
        /// ":8443/store". Port 443 is omitted even when it is not the scheme's default. Blank or
        /// relative input returns two nulls.
        /// </summary>
        public static (string Host, string RequestHost) GetStoreAddress(string storeUrl)
        {
            if (string.IsNullOrWhiteSpace(storeUrl) || !Uri.TryCreate(storeUrl.Trim(), UriKind.Absolute, out var uri))
                return (null, null);

            var requestHost = uri.Host;
            if (!uri.IsDefaultPort && uri.Port != 443)
                requestHost += $":{uri.Port}";

            var path = uri.AbsolutePath.Trim('/');
            if (!string.IsNullOrEmpty(path))
                requestHost += $"/{path}";

            return (uri.Host, requestHost);
        }

        public virtual async Task<(byte[] Package, string FileName)> BuildPackageAsync(string storeUrl, ZendeskSettings settings)
        {
            var (storeHost, storeAddress) = GetStoreAddress(storeUrl);
            if (string.IsNullOrEmpty(storeHost))
                throw new NopException($"The public store URL '{storeUrl}' is not a valid absolute URL.");

            var folder = _fileProvider.MapPath(ZendeskDefaults.AppFolder);
            if (!_fileProvider.DirectoryExists(folder))
                throw new NopException($"The Zendesk app source folder '{ZendeskDefaults.AppFolder}' is missing.");

            // leaveOpen is true, so the stream outlives the archive. The archive must be disposed
            // first so that its central directory is written before ToArray.
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                // Sorting by path fixes the entry order of the zip. The assets/ check below relies
                // on files in subfolders being listed too.
                foreach (var file in _fileProvider.GetFiles(folder, "*", false).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    // Zip entry names use forward slashes, so Windows separators are converted
                    // before names are matched or stored.
                    var entryName = Path.GetRelativePath(folder, file).Replace('\\', '/');
                    byte[] content;
                    if (entryName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
                    {
                        var template = await _fileProvider.ReadAllTextAsync(file, Encoding.UTF8);
                        content = Encoding.UTF8.GetBytes(BuildManifest(template, storeHost, storeAddress, settings));
                    }
                    else if (entryName.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) && entryName.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
                    {
                        var text = await _fileProvider.ReadAllTextAsync(file, Encoding.UTF8);
                        // Script assets get the full request host, including any port and path, in
                        // place of the host token.
                        content = Encoding.UTF8.GetBytes(text.Replace(HostToken, storeAddress).Replace(VersionToken, ZendeskDefaults.AppVersion));
                    }
                    else
                    {
                        content = await _fileProvider.ReadAllBytesAsync(file);
                    }

                    var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                    await using var entryStream = entry.Open();
                    await entryStream.WriteAsync(content);
                }
            }

            // Colons are replaced with hyphens so that a host such as a bracketed IPv6 address
            // still yields a usable file name.
            var fileName = $"melvevo-{storeHost.Replace(':', '-')}-{ZendeskDefaults.AppVersion}.zip";
            return (stream.ToArray(), fileName);
        }
    }

    public class ZendeskConnection
    {
        public int StoreId { get; set; }
        public int CredentialsStoreId { get; set; }
        public string Subdomain { get; set; }
        public ZendeskAuthMode AuthMode { get; set; }
        public string AgentEmail { get; set; }
        public string ApiToken { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? AccessTokenExpiresOnUtc { get; set; }
        public DateTime? RefreshTokenExpiresOnUtc { get; set; }
        public int RateLimitPerMinute { get; set; }
        public Func<ZendeskConnection, Task<string>> TokenRefresher { get; set; }

        /// <summary>
        /// A null subdomain yields an empty label, so these URLs are only meaningful after
        /// HasCredentials passes.
        /// </summary>
        public string BaseUrl => $"https://{Subdomain?.Trim().ToLowerInvariant()}.zendesk.com";
        public string ApiUrl => $"{BaseUrl}/api/v2";
        public string AgentUrl => $"{BaseUrl}/agent";

        /// <summary>
        /// OAuth needs only an access token. Any other mode needs both the agent email and the API
        /// token.
        /// </summary>
        public bool HasCredentials => !string.IsNullOrWhiteSpace(Subdomain) && (AuthMode == ZendeskAuthMode.OAuth
            ? !string.IsNullOrWhiteSpace(AccessToken)
            : !string.IsNullOrWhiteSpace(AgentEmail) && !string.IsNullOrWhiteSpace(ApiToken));

        public bool CanRefresh => AuthMode == ZendeskAuthMode.OAuth && !string.IsNullOrWhiteSpace(RefreshToken)
            && !string.IsNullOrWhiteSpace(ClientId) && TokenRefresher != null;

        /// <summary>
        /// The identity is the client id under OAuth and the agent email otherwise. Switching modes
        /// therefore changes the key.
        /// </summary>
        public string AccountKey => GetAccountKey(Subdomain, AuthMode == ZendeskAuthMode.OAuth ? ClientId : AgentEmail);

        public static string GetAccountKey(string subdomain, string identity)
        {
            // Trimming and lowercasing make keys match regardless of case or whitespace, and null
            // parts become empty strings.
            var input = $"{subdomain?.Trim().ToLowerInvariant()}|{identity?.Trim().ToLowerInvariant()}";
            // The result is the first 32 uppercase hex characters of the SHA-256 digest, which is
            // 128 of its 256 bits.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(input))).Substring(0, 32);
        }
    }
}

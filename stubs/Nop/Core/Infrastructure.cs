// Stand-in for the nopCommerce host: exceptions, helpers, the web helper and the file provider.
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Nop.Core
{
    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }

        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;
            var length = maxLength - (postfix?.Length ?? 0);
            return str[..Math.Max(length, 0)] + postfix;
        }
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);

        string GetCurrentIpAddress();
    }

    /// <summary>The store's address as the current request shows it</summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        public static string DefaultStoreLocation { get; set; } = "http://localhost/";

        /// <summary>
        /// The useSsl argument is ignored in this stub and the scheme comes from the request, while
        /// nopCommerce uses it to choose between http and https.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            return request == null ? DefaultStoreLocation : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }

        public string GetCurrentIpAddress() =>
            _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopFileProvider
    {
        string MapPath(string path);

        bool DirectoryExists(string path);

        bool FileExists(string filePath);

        string GetFileName(string path);

        string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true);

        Task<string> ReadAllTextAsync(string path, Encoding encoding);

        Task<byte[]> ReadAllBytesAsync(string filePath);
    }

    /// <summary>Files under the host's content root</summary>
    public class NopFileProvider : INopFileProvider
    {
        public NopFileProvider(string rootPath) => RootPath = rootPath;

        public string RootPath { get; }

        public string MapPath(string path) =>
            Path.Combine(RootPath, path.TrimStart('~', '/'));

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public bool FileExists(string filePath) => File.Exists(filePath);

        public string GetFileName(string path) => Path.GetFileName(path);

        public string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true) =>
            Directory.GetFiles(directoryPath, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern,
                topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

        public Task<string> ReadAllTextAsync(string path, Encoding encoding) => File.ReadAllTextAsync(path, encoding);

        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
    }
}

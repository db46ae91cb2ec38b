/*
 * Appends plain-text lines to a debug log file under App_Data in the process's current directory,
 * optionally prefixed with a UTC timestamp, and can also clear or read that file. Appending and
 * clearing share one static lock; reading does not take it.
 */
using System.Text;

namespace MelveVo.Plugin.Misc.Zendesk.Logger;

/// <summary>
/// The plugin's own debug log file
/// </summary>
public class ZENDATRALogger
{
    /// <summary>
    /// Static, so every logger instance in the process waits on the same lock; its count of one
    /// admits one writer or clearer at a time.
    /// </summary>
    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly bool _addTimestamp;

    public ZENDATRALogger(bool addTimestamp)
    {
        _addTimestamp = addTimestamp;
    }

    public virtual string GetLogFilePath()
    {
        return Path.Combine(Directory.GetCurrentDirectory(), "App_Data", "ZendeskDebug.log");
    }

    public virtual async Task LogMessageAsync(string message)
    {
        var path = GetLogFilePath();
        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The optional prefix is UTC time to the millisecond followed by one space; each
            // message ends with the platform's newline.
            var line = (_addTimestamp ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " : string.Empty) + message + Environment.NewLine;
            await File.AppendAllTextAsync(path, line, Encoding.UTF8);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public virtual void ClearLogFile()
    {
        _fileLock.Wait();
        try
        {
            var path = GetLogFilePath();
            if (File.Exists(path))
                File.Delete(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public virtual async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        // Returns null, not an empty array, when the file has not been written yet or was cleared.
        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
    }
}

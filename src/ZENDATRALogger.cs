using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout;

/// <summary>
/// Represents the plugin log: a text file in the plugin folder.
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    private readonly INopFileProvider _fileProvider;
    private readonly bool _showDebugInfo;

    public ZENDATRALogger(INopFileProvider fileProvider, NetsEasyCheckoutSettings netsEasyCheckoutSettings)
    {
        _fileProvider = fileProvider;
        _showDebugInfo = netsEasyCheckoutSettings.showDebugInfo;
    }

    /// <summary>
    /// Gets the physical path of the log file.
    /// </summary>
    public string GetLogFilePath()
    {
        return _fileProvider.MapPath(PluginLog.Folder + "/NETSX_Log.txt");
    }

    /// <summary>
    /// Appends a time-stamped line to the log file.
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        var path = GetLogFilePath();
        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Appends a line to the log file when debug info is enabled.
    /// </summary>
    public Task DebugAsync(string message)
    {
        return _showDebugInfo ? LogMessageAsync(message) : Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the log file.
    /// </summary>
    public void ClearLogFile()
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

    /// <summary>
    /// Reads the log file, or null when there is none.
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
    }
}

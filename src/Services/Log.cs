using System.IO;

namespace RadialMenuApp.Services;

public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Appends a line to the local log; logging must never take the app down, so every error is swallowed.</summary>
    public static void Warn(string message, Exception? exception = null)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadialMenuApp");
            Directory.CreateDirectory(folder);
            var line = $"{DateTimeOffset.Now:O} WARN {message}{(exception is null ? "" : " | " + exception)}{Environment.NewLine}";
            lock (Gate) File.AppendAllText(Path.Combine(folder, "app.log"), line);
        }
        catch
        {
            // Nowhere left to report a failed log write.
        }
    }
}

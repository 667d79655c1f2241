namespace DeskPals.App.Util;

/// <summary>A small problem log, kept on this PC only. It never throws.</summary>
public static class Log
{
    private const long MaxBytes = 512 * 1024;
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO  " + message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR " + message + (ex is null ? "" : Environment.NewLine + ex));

    private static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.LogDir);
                var file = Path.Combine(AppPaths.LogDir, "deskpals.log");
                // One older file is kept, so the log never grows past twice the cap.
                if (File.Exists(file) && new FileInfo(file).Length > MaxBytes)
                    File.Move(file, file + ".old", overwrite: true);
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
        }
        catch
        {
            // A log that cannot be written is not worth a crash.
        }
    }
}

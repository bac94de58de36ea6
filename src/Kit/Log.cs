namespace Bridge.Kit.Storage;

/// <summary>The log goes to standard error, because standard output is the wire.</summary>
public static class Log
{
    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    public static void Error(string message, Exception e) => Write("error", $"{message}: {e}");

    static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
}

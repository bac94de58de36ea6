using System.Text.Json;
using Bridge.Kit.Host;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Ipc;

/// <summary>The base of each app's request-name constants, so they share one kind.</summary>
public abstract class Methods
{
    protected Methods()
    {
    }
}

/// <summary>One JSON object a line, both ways.</summary>
public static class Rpc
{
    /// <summary>The wire's and the saved files' options: camelCase out, any case in.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Answers each line until the input ends. Requests run side by side, so a slow one (a Wi-Fi
    /// scan) doesn't hold up the rest; the lock keeps each answer on a line of its own.
    /// </summary>
    public static async Task Serve(IBackEnd backEnd, TextReader input, TextWriter output)
    {
        var gate = new object();
        void Send(object line)
        {
            var text = JsonSerializer.Serialize(line, Json);
            lock (gate) { output.WriteLine(text); output.Flush(); }
        }
        backEnd.Notify += (name, value) => Send(new { method = name, @params = value });

        var running = new List<Task>();
        while (await input.ReadLineAsync() is { } line)
        {
            if (line.Trim().Length == 0) continue;
            running.Add(Task.Run(async () => Send(await Answer(backEnd, line))));
        }
        await Task.WhenAll(running);
    }

    static async Task<object> Answer(IBackEnd backEnd, string line)
    {
        JsonElement? id = null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var request = doc.RootElement;
            if (request.TryGetProperty("id", out var i)) id = i.Clone();
            var method = request.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()! : "";
            JsonElement? param = request.TryGetProperty("params", out var p) ? p.Clone() : null;
            return new { id, result = await backEnd.Call(method, param) };
        }
        catch (Plain e)
        {
            return new { id, error = e.Message };
        }
        catch (JsonException)
        {
            return new { id, error = "That couldn't be read. Try again." };
        }
        catch (Exception e)
        {
            Log.Error("request", e);
            return new { id, error = "Something went wrong. Try again." };
        }
    }
}

using System.Text.Json;

namespace Bridge.Kit.Host;

/// <summary>What the wire serves: requests in, answers and pushes out.</summary>
public interface IBackEnd
{
    /// <summary>A push to the interface, sent as a request line without an id.</summary>
    event Action<string, object?>? Notify;

    Task<object?> Call(string method, JsonElement? param);
}

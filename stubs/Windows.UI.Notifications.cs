// Stand-in for Windows on Linux: the notification center's toasts, from world/windows.json's "notifications".
using System.Text.Json.Nodes;
using Windows.ApplicationModel;

namespace Windows.UI.Notifications;

[Flags]
public enum NotificationKinds : uint { Unknown = 0, Toast = 1 }

public static class KnownNotificationBindings
{
    public static string ToastGeneric => "ToastGeneric";
}

public sealed class UserNotification
{
    internal UserNotification(JsonObject toast)
    {
        Id = (uint)toast["id"]!;
        CreationTime = DateTimeOffset.Parse((string)toast["time"]!);
        AppInfo = new AppInfo((string?)toast["app"] ?? "", (string?)toast["aumid"] ?? "", (string?)toast["logo"]);
        Notification = new Notification(new NotificationVisual(toast["text"]?.AsArray().Select(t => (string?)t ?? "").ToList() ?? []));
    }

    public uint Id { get; }
    public DateTimeOffset CreationTime { get; }
    public AppInfo AppInfo { get; }
    public Notification Notification { get; }
}

public sealed class Notification(NotificationVisual visual)
{
    public NotificationVisual? Visual { get; } = visual;
}

/// <summary>A toast has the one generic binding, holding its text lines.</summary>
public sealed class NotificationVisual(List<string> lines)
{
    public NotificationBinding? GetBinding(string template) =>
        template == KnownNotificationBindings.ToastGeneric ? new NotificationBinding(lines) : null;
}

public sealed class NotificationBinding(List<string> lines)
{
    public IReadOnlyList<AdaptiveNotificationText> GetTextElements() => lines.Select(l => new AdaptiveNotificationText { Text = l }).ToList();
}

public sealed class AdaptiveNotificationText
{
    public string Text { get; set; } = "";
}

// Stand-in for Windows on Linux: the notification listener, over world/windows.json's "notifications":
// its access, the answer a request for access gets, and the toasts.
using Bridge.Stubs;

namespace Windows.UI.Notifications.Management;

public enum UserNotificationListenerAccessStatus { Unspecified, Allowed, Denied }

public sealed class UserNotificationListener
{
    public static UserNotificationListener Current { get; } = new();

    static global::System.Text.Json.Nodes.JsonObject Center => World.Part("notifications");

    public UserNotificationListenerAccessStatus GetAccessStatus()
    {
        lock (World.Gate) return World.Enum<UserNotificationListenerAccessStatus>(Center["access"]);
    }

    /// <summary>The user answers as the world says, and the answer stays.</summary>
    public Task<UserNotificationListenerAccessStatus> RequestAccessAsync()
    {
        lock (World.Gate) Center["access"] = (string?)Center["answer"];
        return Task.FromResult(GetAccessStatus());
    }

    public Task<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds)
    {
        lock (World.Gate)
            return Task.FromResult<IReadOnlyList<UserNotification>>(
                Center["toasts"]!.AsArray().Select(t => new UserNotification(t!.AsObject())).ToList());
    }

    public void RemoveNotification(uint id)
    {
        lock (World.Gate)
        {
            var toasts = Center["toasts"]!.AsArray();
            if (toasts.FirstOrDefault(t => (uint)t!["id"]! == id) is { } toast) toasts.Remove(toast);
        }
    }

    public void ClearNotifications()
    {
        lock (World.Gate) Center["toasts"]!.AsArray().Clear();
    }
}

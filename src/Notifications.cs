/*
 * Polls the Windows notification listener every four seconds on the UI dispatcher and turns each
 * toast with text into a card item with a title, body, time and app icon. It pushes that state
 * only when the id list or access status changes. Phone requests can dismiss one notification,
 * clear all of them, bring a notification's source app forward, or request listener access. A
 * successful request re-polls at once, so the UI sees the result without waiting for the timer.
 * Icons are cached per AUMID for the object's lifetime.
 */
using System.Runtime.InteropServices;
using Bridge.Desktop.Contracts;
using Bridge.Kit.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;
using SysProcess = System.Diagnostics.Process;

namespace Bridge.Desktop;

// Reads the Windows notification center, and clears notifications / launches
// notification sources when the phone asks. The icon comes from the sending
// app's own AppInfo.

internal sealed partial class Notifications
{
    private readonly Action<NotificationsState>? _changed;   // push to the UI
    private readonly DispatcherQueue? _ui;                   // toast APIs need the UI thread
    /// <summary>
    /// A null value means the fetch failed or is still running; it is not retried later.
    /// </summary>
    private readonly Dictionary<string, string?> _icons = new();   // aumid → data URL or null
    /// <summary>
    /// Starts empty, and a real key always ends with a nonempty access word, so the first poll
    /// always pushes.
    /// </summary>
    private string _lastKey = "";                             // change marker for polling
    private Timer? _timer;

    public Notifications(DispatcherQueue? ui = null, Action<NotificationsState>? changed = null)
    { _ui = ui; _changed = changed; }

    /// <summary>
    /// Any status other than Allowed or Denied, such as Unspecified, is reported as "ask".
    /// </summary>
    private static string Access(UserNotificationListenerAccessStatus s) => s switch
    {
        UserNotificationListenerAccessStatus.Allowed => "allowed",
        UserNotificationListenerAccessStatus.Denied => "denied",
        _ => "ask",
    };

    public void Start()
    {
        // Without a dispatcher and a callback there is nowhere to deliver state, so no timer is
        // started.
        if (_ui is null || _changed is null) return;
        // The timer callback runs on a pool thread and only enqueues the work to the UI thread,
        // first after one second and then every four. Exceptions are logged so one failed poll
        // does not stop later ones.
        _timer = new Timer(_ => _ui.TryEnqueue(async () =>
        {
            try { await Poll(); } catch (Exception e) { Log.Warn("notifications: " + e.Message); }
        }), null, 1000, 4000);
    }

    private async Task Poll()
    {
        NotificationsState s = await Get();
        // For ids 7 and 3 with access granted, the key is "7,3allowed". A change to a
        // notification's text under the same id is not detected.
        string key = string.Join(',', s.Items.Select(i => i.Id)) + s.Access;
        if (key == _lastKey) return;
        _lastKey = key;
        _changed?.Invoke(s);
    }

    public async Task<NotificationsState> Get()
    {
        NotificationsState s = new();
        UserNotificationListener l = UserNotificationListener.Current;
        s.Access = Access(l.GetAccessStatus());
        // Without access, Items stays empty and only the access word is returned.
        if (s.Access != "allowed") return s;

        try
        {
            IReadOnlyList<UserNotification> list = await l.GetNotificationsAsync(NotificationKinds.Toast);
            foreach (UserNotification n in list.OrderByDescending(n => n.CreationTime))
            {
                // Read the text lines out of the toast binding for the phone card.
                NotificationBinding? b = n.Notification?.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric);
                List<string>? lines = b?.GetTextElements().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
                // Toasts with no nonblank text are skipped entirely.
                if (lines is null || lines.Count == 0) continue;
                string app = "App", aumid = "";
                // If reading AppInfo throws, the item falls back to "App" with an empty AUMID, and
                // all such items share one icon cache entry.
                try { app = n.AppInfo.DisplayInfo.DisplayName; aumid = n.AppInfo.AppUserModelId; } catch { }
                s.Items.Add(new NotificationItem
                {
                    Id = (int)n.Id,
                    App = app,
                    Icon = await Icon(n, aumid),
                    Time = n.CreationTime.ToString("o"),
                    Title = lines[0],
                    Body = string.Join(" ", lines.Skip(1)),
                });
            }
        }
        catch (Exception e) { Log.Warn("notifications: " + e.Message); }
        // A failure partway through the loop keeps the items already added.
        return s;
    }

    /// App icon for a notification's source, from its AppInfo logo stream.
    private async Task<string?> Icon(UserNotification n, string aumid)
    {
        if (_icons.TryGetValue(aumid, out string? cached)) return cached;
        // Icon is awaited on the UI thread, so a poll interleaved at this await finds the null
        // placeholder instead of opening the logo a second time.
        _icons[aumid] = null;   // claim before awaiting so we don't re-fetch
        try
        {
            IRandomAccessStreamWithContentType stream =
                await n.AppInfo.DisplayInfo.GetLogo(new(64, 64)).OpenReadAsync();
            using (stream)
                _icons[aumid] = await IconCache.ToPng(stream, 64);
        }
        catch { }
        return _icons[aumid];
    }

    public async Task<Result> Set(NotificationsSet s)
    {
        try
        {
            UserNotificationListener l = UserNotificationListener.Current;
            switch (s.Action)
            {
                case "dismiss" when s.Id != null:
                    // Ids travel as int and are cast back to uint here, the reverse of the cast in
                    // Get.
                    l.RemoveNotification((uint)s.Id.Value);
                    break;
                case "clear":
                    l.ClearNotifications();
                    break;
                case "show" when s.Id != null:
                    UserNotification? n = (await l.GetNotificationsAsync(NotificationKinds.Toast))
                        .FirstOrDefault(x => (int)x.Id == s.Id.Value);
                    // An id that is no longer present is ignored.
                    if (n != null) Bring(n.AppInfo.AppUserModelId);
                    break;
                case "allow":
                    // A refusal returns before the re-poll, so the UI keeps its previous state.
                    if (await l.RequestAccessAsync() != UserNotificationListenerAccessStatus.Allowed)
                        return new Result { Ok = false, Error = "Windows didn't allow Bridge Desktop to read notifications" };
                    break;
            }
            // Poll still pushes only if the key actually changed.
            await Poll();   // push the new state now instead of waiting for the next tick
            return new Result { Ok = true };
        }
        catch (Exception e)
        {
            Log.Warn($"notifications {s.Action}: " + e.Message);
            return new Result { Ok = false, Error = "Couldn't change notifications. Try again in a moment." };
        }
    }

    /// Foregrounds a notification's source app via its AUMID.
    private static void Bring(string aumid)
    {
        try
        {
            ((IApplicationActivationManager)new ApplicationActivationManager()).ActivateApplication(aumid, null, 0, out _);
            return;
        }
        catch { }
        // Packaged activation failed (an unpackaged app AUMID is the exe path,
        // not PackageId_hash!App); fall back to its window by process name.
        foreach (SysProcess p in SysProcess.GetProcessesByName(Path.GetFileNameWithoutExtension(aumid)))
            if (p.MainWindowHandle != 0) { SetForegroundWindow(p.MainWindowHandle); return; }
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);

    /// <summary>
    /// With an IUnknown-based interface, the declared methods map to vtable slots in order, so
    /// ActivateApplication must stay first.
    /// </summary>
    [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationActivationManager
    {
        /// <summary>
        /// Options 0 requests default activation, and the returned process id is discarded by the
        /// caller.
        /// </summary>
        void ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string? arguments, int options, out uint processId);
    }
}

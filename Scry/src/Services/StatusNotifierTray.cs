using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using ScryLinuxHost.Services;
using SkiaSharp;
using Tmds.DBus.Protocol;

namespace Scry.Services;

/// <summary>
/// The StatusNotifier tray item, spoken natively over D-Bus. The tray item and its dbusmenu
/// objects are exported with Tmds.DBus and live in this process, so an <c>Activate</c> from
/// the host lands straight in this process.
///
/// The tray is OPTIONAL: a desktop without a StatusNotifier host leaves the icon dormant.
/// The worker follows the watcher's name owner, registers whenever a watcher appears, and
/// registers again when the watcher restarts. <c>Refresh</c> emits <c>NewIcon</c>/<c>NewToolTip</c>
/// when the dot changes and <c>LayoutUpdated</c> when the menu changes. A session with no D-Bus
/// or no host is logged once and skipped — never fatal, and the app works without the icon.
/// </summary>
public sealed class StatusNotifierTray : IDisposable
{
    /// <summary>
    /// The callbacks the tray menu invokes, plus the state readers it builds the menu from.
    /// </summary>
    /// <param name="OpenScry">Raise the main window.</param>
    /// <param name="GetCodeForJoin">Ask someone else in with a code.</param>
    /// <param name="JoinWithCode">Take someone else's code and join them.</param>
    /// <param name="CheckForUpdates">Kick the auto-updater.</param>
    /// <param name="Quit">Quit the app.</param>
    /// <param name="OpenSettings">Open Settings.</param>
    /// <param name="SignOut">End the account session. Only in the signed-in menu shape.</param>
    /// <param name="IsSignedIn">Whether to build the signed-in menu shape. Null is signed out.</param>
    /// <param name="HostStatus">The current host state for the status rows and the dot.</param>
    /// <param name="SetSharing">The sharing switch's action.</param>
    /// <param name="CopyPairingCode">Copy the pairing code.</param>
    /// <param name="EndSession">End a control session.</param>
    public sealed record TrayActions(
        Action OpenScry,
        Action GetCodeForJoin,
        Action JoinWithCode,
        Action CheckForUpdates,
        Action Quit,
        Action? OpenSettings = null,
        Action? SignOut = null,
        Func<bool>? IsSignedIn = null,
        Func<HostQuickStatus?>? HostStatus = null,
        Action<bool>? SetSharing = null,
        Action? CopyPairingCode = null,
        Action? EndSession = null);

    /// <summary>
    /// One rendered item of the tray menu.
    /// </summary>
    /// <param name="Id">The dbusmenu item id the host quotes back in an <c>Event</c>.</param>
    /// <param name="Label">Display text; underscores are escaped when exported.</param>
    /// <param name="IsSeparator">True for a horizontal divider.</param>
    /// <param name="Enabled">False for a dimmed, unactivatable row.</param>
    /// <param name="Checked">Non-null for a check row, and its state.</param>
    internal readonly record struct TrayMenuItem(
        int Id,
        string Label,
        bool IsSeparator = false,
        bool Enabled = true,
        bool? Checked = null);

    /// <summary>The state dot drawn on the tray icon.</summary>
    internal enum TrayDot
    {
        None = 0,
        Online = 1,
        Controlled = 2,
    }

    // Host-status item ids, shared between BuildMenu and ActionFor. Reserved
    // away from the static 1..7 ids.
    internal const int StatusLineId = 20;
    internal const int ConnectedLineId = 21;
    internal const int SharingSwitchId = 22;
    internal const int PairingCodeId = 23;
    internal const int EndSessionId = 24;

    // ---- StatusNotifierWatcher (KDE / freedesktop) ----
    private const string WatcherService = "org.kde.StatusNotifierWatcher";
    private const string WatcherPath = "/StatusNotifierWatcher";
    private const string WatcherInterface = "org.kde.StatusNotifierWatcher";

    // ---- the item we export ----
    private const string ItemPath = "/StatusNotifierItem";
    private const string MenuPath = "/MenuBar";
    private const string ItemInterfaceKde = "org.kde.StatusNotifierItem";
    private const string ItemInterfaceFreedesktop = "org.freedesktop.StatusNotifierItem";
    private const string MenuInterface = "com.canonical.dbusmenu";

    /// <summary>How long the bus must be message-silent before shutdown proceeds.</summary>
    internal const int QuietWindowMs = 300;

    /// <summary>Bounded ceiling on the shutdown drain, so a dragging handler can't stall exit.</summary>
    internal const int DrainCapMs = 1000;
    private const int DrainPollMs = 25;

    /// <summary>
    /// The dot last seen by Refresh, so a change of dot re-emits the icon and tooltip signals.
    /// </summary>
    private TrayDot? _announcedDot;

    /// <summary>The tray's action callbacks, wired once at construction.</summary>
    private readonly TrayActions _actions;

    /// <summary>The icon frames with a dot painted in, built once per dot state.</summary>
    private readonly ConcurrentDictionary<TrayDot, (int Width, int Height, byte[] Argb)[]> _dotFrames = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Scaled brand frames, decoded once.
    /// </summary>
    private readonly Lazy<(int Width, int Height, byte[] Argb)[]> _iconFrames =
        new(BuildIconFrames, LazyThreadSafetyMode.ExecutionAndPublication);
    private volatile bool _registered;

    /// <summary>The watcher has been asked and has answered once; false while the outcome is unknown.</summary>
    private volatile bool _settled;
    private string? _announcedMenu;

    /// <summary>Monotonic revision stamped on LayoutUpdated signals; starts at 1.</summary>
    private uint _menuRevision = 1;
    private readonly object _menuGate = new();

    /// <summary>The live DBus connection, retained for signal emission from Refresh.</summary>
    private Tmds.DBus.Protocol.DBusConnection? _connection;
    private bool _dormantLogged;
    private bool _registeredLogged;

    /// <summary>Tick count of the last bus activity we observed; read by the shutdown drain.</summary>
    private long _lastBusActivityTicks;
    private int _inFlightHandlerCalls;

    /// <summary>
    /// Per-thread depth of our own exported-object handler calls. Dispose called from inside a
    /// handler skips the drain, which would otherwise wait on the very call it runs in.
    /// </summary>
    [ThreadStatic]
    private static int _handlerDepth;
    private volatile bool _quitting;
    private bool _disposed;

    /// <summary>
    /// Construction only stores the callbacks. The bus work begins in Start.
    /// </summary>
    private StatusNotifierTray(TrayActions actions)
    {
        _actions = actions;
    }

    /// <summary>
    /// The tray menu without host status as (dbusmenu item id, visible label, separator) triples, in display order.
    /// </summary>
    internal static (int, string, bool)[] BuildMenuModel(bool signedIn)
    {
        // The boolean projection of the real menu, so the flag model and the exported entries can
        // never disagree about which rows exist or what they say.
        var items = BuildMenu(signedIn, host: null);
        // Each tuple holds the id, label and separator flag, taken in display order from BuildMenu
        // with no host status.
        var model = new (int, string, bool)[items.Length];
        for (var i = 0; i < items.Length; i++)
        {
            model[i] = (items[i].Id, items[i].Label, items[i].IsSeparator);
        }

        return model;
    }

    /// <summary>
    /// The tray menu rows. Signed in with a host status, the status line, the connected line,
    /// End session (while controlled), the sharing switch and the pairing code follow Open Scry.
    /// Sign Out is offered only when signed in.
    /// </summary>
    internal static TrayMenuItem[] BuildMenu(bool signedIn, HostQuickStatus? host)
    {
        var entries = new List<TrayMenuItem> { new(Id: 1, Label: "Open Scry") };

        if (signedIn && host is not null)
        {
            // Separator ids 90–92 and status ids 20–24 are kept apart from the action ids 1–7.
            // This way ActionFor never maps a separator or a status line to an action.
            entries.Add(new TrayMenuItem(Id: 92, Label: string.Empty, IsSeparator: true));
            entries.Add(new TrayMenuItem(Id: StatusLineId, Label: host.StatusLine, Enabled: false));
            var connectedLine = host.ConnectedLine;
            // An empty connected line or pairing code leaves its row out entirely, rather than
            // showing a blank row.
            if (connectedLine is not null && connectedLine.Length > 0)
            {
                entries.Add(new TrayMenuItem(Id: ConnectedLineId, Label: connectedLine, Enabled: false));
            }

            if (host.Controlled)
            {
                entries.Add(new TrayMenuItem(Id: EndSessionId, Label: "End session"));
            }

            entries.Add(new TrayMenuItem(Id: SharingSwitchId, Label: "Share this machine", Checked: host.Sharing));
            var pairingCode = host.PairingCodeMenuLabel;
            if (pairingCode is not null && pairingCode.Length > 0)
            {
                entries.Add(new TrayMenuItem(Id: PairingCodeId, Label: pairingCode));
            }
        }

        entries.AddRange(
        [
            new TrayMenuItem(Id: 90, Label: string.Empty, IsSeparator: true), // "90" is a key, not a size
            new TrayMenuItem(Id: 2, Label: "Get a code for someone to join"),
            new TrayMenuItem(Id: 3, Label: "Join someone with a code"),
            new TrayMenuItem(Id: 91, Label: string.Empty, IsSeparator: true), // "91" is a key, not a size
            new TrayMenuItem(Id: 4, Label: "Check for updates"),
            new TrayMenuItem(Id: 6, Label: "Settings"),
        ]);

        if (signedIn)
        {
            entries.Add(new TrayMenuItem(Id: 7, Label: "Sign Out"));
        }

        entries.Add(new TrayMenuItem(Id: 5, Label: "Quit Scry"));
        return entries.ToArray();
    }

    /// <summary>
    /// The tray menu for the current sign-in and host state.
    /// </summary>
    private TrayMenuItem[] CurrentMenu()
    {
        // Deliberately not cached: the answer flips from signed-out to signed-in and back inside a single app run.
        var signedIn = _actions.IsSignedIn?.Invoke() == true;
        // Only snapped when signed in, with its own guard so a failing status read still yields a menu.
        HostQuickStatus? host = null;
        if (signedIn)
        {
            // A throwing status read is swallowed, so the menu still builds, in the signed-in
            // shape without the status rows.
            try { host = _actions.HostStatus?.Invoke(); } catch { host = null; }
        }

        return BuildMenu(signedIn, host);
    }

    /// <summary>
    /// A stable image of the rendered rows, for the change detection that decides whether the shell needs a
    /// LayoutUpdated signal.
    /// </summary>
    internal static string MenuFingerprint(TrayMenuItem[] menu)
    {
        var builder = new StringBuilder();
        foreach (var entry in menu)
        {
            // The fingerprint covers id, label, enabled and check state for each row. Any change
            // in those, or in row order or count, produces a LayoutUpdated.
            builder.Append(entry.Id).Append('|')
                .Append(entry.Label).Append('|')
                .Append(entry.Enabled ? '1' : '0').Append('|')
                .Append(entry.Checked is null ? '-' : entry.Checked.Value ? 'y' : 'n').Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// The callback a menu item id maps to; null for rows without an action.
    /// </summary>
    internal static Action? ActionFor(int id, TrayActions actions) => id switch
    {
        1 => actions.OpenScry,
        2 => actions.GetCodeForJoin,
        3 => actions.JoinWithCode,
        4 => actions.CheckForUpdates,
        5 => actions.Quit,
        6 => actions.OpenSettings,
        7 => actions.SignOut,
        SharingSwitchId => actions.SetSharing is null
            ? null
            : () => actions.SetSharing(!(actions.HostStatus?.Invoke()?.Sharing ?? false)),
        PairingCodeId => actions.CopyPairingCode,
        EndSessionId => actions.EndSession,
        _ => null,
    };

    /// <summary>
    /// The status dot drawn on the tray icon for a host state; none without a host status.
    /// </summary>
    internal static TrayDot DotFor(HostQuickStatus? host)
    {
        if (host is null)
        {
            return TrayDot.None;
        }

        // Controlling outranks serving: a machine both shares and is itself being driven says the sharp thing.
        if (host.Controlled)
        {
            return TrayDot.Controlled;
        }

        return host.Sharing ? TrayDot.Online : TrayDot.None;
    }

    /// <summary>
    /// The tooltip title for a dot state.
    /// </summary>
    internal static string TitleFor(TrayDot dot)
        => dot == TrayDot.Controlled ? "Scry: session active" : "Scry";

    /// <summary>
    /// Copies an ARGB frame and paints a filled dot of the given colour in its bottom-right corner.
    /// </summary>
    internal static byte[] WithDot(byte[] argb, int size, byte red, byte green, byte blue)
    {
        // The source is cloned, so the shared undecorated frames in _iconFrames are never painted
        // over.
        var frame = (byte[])argb.Clone();

        // Radius and centre in pixel units.
        var radius = Math.Max(3.0, size * 0.22);
        var centreX = size - radius - 0.5;
        var centreY = size - radius - 0.5;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // The distance is measured from each pixel's centre, hence the +0.5.
                var distance = Math.Sqrt(((x + 0.5) - centreX) * ((x + 0.5) - centreX) + ((y + 0.5) - centreY) * ((y + 0.5) - centreY));
                if (distance > radius)
                {
                    continue;
                }

                // Frames are packed 4 bytes per pixel in A, R, G, B order, matching
                // BuildIconFrames. Byte 0 forces full alpha, so the dot stays opaque over
                // transparent corners.
                var offset = (y * size + x) * 4;
                // The outer 1.2 px band of the disc is the dark rim. At 22 px, that means pixels
                // whose centres lie between 3.64 and 4.84 px from the dot centre.
                var edge = distance > radius - 1.2;
                frame[offset] = 255;

                // A dark rim around the fill keeps the dot legible against the glyph.
                frame[offset + 1] = edge ? (byte)28 : red;
                frame[offset + 2] = edge ? (byte)28 : green;
                frame[offset + 3] = edge ? (byte)30 : blue;
            }
        }

        return frame;
    }

    /// <summary>
    /// The exported icon frames for a dot state: the shared frames themselves for the undecorated icon, or
    /// per-state clones memoised in <c>_dotFrames</c>, built lazily on first use.
    /// </summary>
    private (int Width, int Height, byte[] Argb)[] FramesFor(TrayDot dot)
    {
        // The undecorated icon is served from the shared frames directly. Callers must not mutate
        // the arrays it returns.
        if (dot == TrayDot.None)
        {
            return _iconFrames.Value;
        }

        // GetOrAdd may run the factory more than once under contention, but every run builds equal
        // frames, so whichever is kept is correct.
        return _dotFrames.GetOrAdd(
            dot,
            d =>
            {
                // Controlled is violet, sharing is green.
                var (red, green, blue) = d == TrayDot.Controlled
                    ? ((byte)167, (byte)139, (byte)250)
                    : ((byte)52, (byte)199, (byte)89);
                return _iconFrames.Value
                    .Select(frame => (frame.Width, frame.Height, Argb: WithDot(frame.Argb, frame.Width, red, green, blue)))
                    .ToArray();
            });
    }

    /// <summary>
    /// The dot's state right now; none when signed out or when the status read fails.
    /// </summary>
    private TrayDot CurrentDot()
    {
        // A signed-out user never sees a dot, whatever the host status says.
        if (_actions.IsSignedIn?.Invoke() != true)
        {
            return TrayDot.None;
        }

        try
        {
            // A throwing status read falls back to no dot, the same as CurrentMenu's guard.
            return DotFor(_actions.HostStatus?.Invoke());
        }
        catch
        {
            return TrayDot.None;
        }
    }

    /// <summary>
    /// Starts the tray. The icon is optional, so the worker waits for a StatusNotifier host
    /// rather than giving up — a desktop that gains a host later gets the tray without a Scry restart.
    /// </summary>
    /// <param name="actions">The callbacks the menu items invoke.</param>
    public static StatusNotifierTray Start(TrayActions actions)
    {
        var tray = new StatusNotifierTray(actions);
        // The worker runs detached. Start returns at once, and registration state arrives later
        // through RegisteredChanged.
        _ = Task.Run(() => tray.RunAsync(tray._cts.Token));
        return tray;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // _quitting is set before the connection closes. Clicks that arrive during the drain are
        // then dropped by DispatchMenuClick and Refresh, instead of starting app actions
        // mid-shutdown.
        _quitting = true;
        try
        {
            _cts.Cancel();
        }
        catch
        {
        }

        // Wait briefly for in-flight handler calls and a quiet bus before closing the connection;
        // skipped when called from inside one of our own handlers.
        try
        {
            // _handlerDepth is per thread and is raised by ActivityTrackingHandler around each
            // exported call. A non-zero value means Dispose runs inside one of our own handlers.
            // Draining there would wait on the call it is part of, up to the full cap.
            if (_connection is not null && _handlerDepth == 0)
            {
                var started = Environment.TickCount64;
                // The drain ends once no handler call is in flight and at least QuietWindowMs (300
                // ms) have passed since the last Touch. DrainCapMs (1000 ms) is a hard ceiling.
                // For example, a handler that finished 100 ms ago holds shutdown about 200 ms
                // more, checked every 25 ms.
                while (Environment.TickCount64 - started < DrainCapMs)
                {
                    var inFlight = Volatile.Read(ref _inFlightHandlerCalls) > 0;
                    var quiet = Environment.TickCount64 - Volatile.Read(ref _lastBusActivityTicks) >= QuietWindowMs;
                    if (!inFlight && quiet)
                    {
                        break;
                    }

                    Thread.Sleep(DrainPollMs);
                }
            }
        }
        catch
        {
        }

        try { _connection?.Dispose(); } catch { }
        _connection = null;
    }

    /// <summary>True while the desktop's watcher knows our item.</summary>
    public bool IsRegistered => _registered;

    /// <summary>True once the watcher has been asked at least once; false while registration is in flight.</summary>
    public bool IsSettled => _settled;

    /// <summary>
    /// Raised on the tray's worker thread when the watcher's state is first learned or changes.
    /// </summary>
    public event Action? RegisteredChanged;

    private void SetRegistered(bool value)
    {
        // The first call always counts as a change, even when it stores false. Subscribers learn
        // the first outcome, not only later flips.
        var changed = _registered != value || !_settled;
        _registered = value;
        _settled = true;
        if (!changed)
        {
            return;
        }

        // Never let a foreign handler's exception unwind the private worker that maintains the bus connection.
        try
        {
            RegisteredChanged?.Invoke();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Re-announce our item when its state changed: the NewIcon/NewToolTip pair when the dot
    /// changed, and a revisioned LayoutUpdated when the menu rows changed.
    /// </summary>
    public void Refresh()
    {
        if (_quitting || _disposed)
        {
            return;
        }

        try
        {
            // The dot is paint, not menu semantics: re-emit the icon when it changes even with the
            // rows standing still, or an attach/detach would change the tooltip and nothing else.
            var dot = CurrentDot();
            bool dotChanged;
            Tmds.DBus.Protocol.DBusConnection? dotConnection;
            lock (_menuGate)
            {
                // The first Refresh only records a baseline, because _announcedDot starts null. A
                // NewIcon/NewToolTip pair goes out only when a dot was already recorded and
                // differs from the current one, so startup never emits an icon signal.
                dotChanged = _announcedDot is { } announced && announced != dot;
                _announcedDot = dot;
            }

            // The tooltip follows the dot, so both signals go out together.
            if (dotChanged)
            {
                dotConnection = _connection;
                // Without a connection, or while unregistered, the change is still recorded. The
                // host reads the current icon when it next registers and queries.
                if (dotConnection is not null && _registered)
                {
                    foreach (var itemInterface in new[] { ItemInterfaceKde, ItemInterfaceFreedesktop })
                    {
                        // The signals go out under both the KDE and the freedesktop interface
                        // names, so hosts that listen on either one re-read the icon.
                        dotConnection.TrySendMessage(CreateItemSignal(dotConnection, itemInterface, "NewIcon"));
                        dotConnection.TrySendMessage(CreateItemSignal(dotConnection, itemInterface, "NewToolTip"));
                    }
                }
            }

            uint revision;
            Tmds.DBus.Protocol.DBusConnection? connection;
            lock (_menuGate)
            {
                var fingerprint = MenuFingerprint(CurrentMenu());
                if (fingerprint == _announcedMenu)
                {
                    return;
                }

                // The fingerprint is stored even on the first pass. This way the next change is
                // compared against what the host would currently see.
                var firstAnnounce = _announcedMenu is null;
                _announcedMenu = fingerprint;
                if (firstAnnounce)
                {
                    return; // no layout served yet; the host reads the current one when it asks
                }

                // The revision is bumped inside the same lock that records the fingerprint. Two
                // concurrent Refresh calls can therefore never stamp the same revision on
                // different layouts.
                revision = ++_menuRevision;
            }

            connection = _connection;
            // Same rule for the menu: the fingerprint is already updated, and the layout is served
            // fresh on the host's next GetLayout.
            if (connection is null || !_registered)
            {
                return;
            }

            connection.TrySendMessage(CreateLayoutUpdatedMessage(connection, revision));
        }
        catch (Exception exception)
        {
            // Refresh never throws to its caller. Any failure is logged at debug and the next
            // Refresh tries again.
            DiagnosticLogBuffer.Shared.Add("debug", "tray", $"menu refresh skipped: {exception.GetType().Name}");
        }
    }

    private static MessageBuffer CreateItemSignal(DBusConnection connection, string itemInterface, string member)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteSignalHeader(null, ItemPath, itemInterface, member, null);
        return writer.CreateMessage();
    }

    private static MessageBuffer CreateLayoutUpdatedMessage(DBusConnection connection, uint revision)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteSignalHeader(null, MenuPath, MenuInterface, "LayoutUpdated", "ui");

        // uint32 revision, int32 parent=0 (the whole tree changed).
        writer.WriteUInt32(revision);
        // Parent 0 tells the host the whole tree changed, since the menu is flat and rebuilt as a
        // unit.
        writer.WriteInt32(0);
        return writer.CreateMessage();
    }

    /// <summary>
    /// Stamps bus activity each time a tracked handler turn starts or finishes; the shutdown
    /// drain waits for a quiet window after the last stamp.
    /// </summary>
    private void Touch() => Volatile.Write(ref _lastBusActivityTicks, Environment.TickCount64);

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            var address = Tmds.DBus.Protocol.DBusAddress.Session;
            if (string.IsNullOrEmpty(address))
            {
                LogDormantOnce("no session bus for this process");
                return;
            }

            var connection = new Tmds.DBus.Protocol.DBusConnection(address);
            // _connection is published before ConnectAsync completes. A Dispose that races with
            // startup can still close a connection that is still being set up.
            _connection = connection;
            await connection.ConnectAsync().ConfigureAwait(false);
            Touch();

            // Both handlers are wrapped in the activity tracker, so every item and menu call feeds
            // the shutdown drain.
            connection.AddMethodHandler(new ActivityTrackingHandler(this, new ItemHandler(this)));
            connection.AddMethodHandler(new ActivityTrackingHandler(this, new MenuHandler(this)));

            using var watcher = await connection.WatchNameOwnerAsync(WatcherService).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                var owner = watcher.GetCurrentOwner();
                // No watcher owner means no tray host. The item is marked unregistered and the
                // loop blocks until a watcher claims the name or shutdown cancels.
                if (string.IsNullOrEmpty(owner))
                {
                    LogDormantOnce("no status-area host on this desktop; icon stays dormant until one appears");
                    SetRegistered(false);
                    owner = await watcher.WaitForOwnerAsync(ct).ConfigureAwait(false);
                    // An empty owner from the wait is not treated as a host. The loop re-reads the
                    // current owner instead.
                    if (string.IsNullOrEmpty(owner))
                    {
                        continue;
                    }
                }

                // Host present (or just appeared): announce, then stay registered
                // until the host's owner changes (it restarted), then loop back to
                // wait for the next owner and re-announce.
                try
                {
                    await RegisterWithWatcherAsync(connection).ConfigureAwait(false);
                    SetRegistered(true);
                    if (!_registeredLogged)
                    {
                        _registeredLogged = true;
                        DiagnosticLogBuffer.Shared.Add("info", "tray", "status-area icon registered");
                    }
                }
                catch (Exception exception)
                {
                    // A host may appear without claiming the item protocol; stay dormant.
                    DiagnosticLogBuffer.Shared.Add("debug", "tray", $"status-area registration failed (staying dormant): {exception.GetType().Name}");
                    SetRegistered(false);
                }

                // The token fires when this particular owner loses the name, for example when the
                // tray host restarts. Linking it with ct lets either event end the idle wait.
                var ownerChanged = watcher.GetOwnerChangedCancellationToken(owner);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, ownerChanged);
                try
                {
                    await Task.Delay(Timeout.Infinite, linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }

                // After the owner changes, the item counts as unregistered until the next pass
                // re-registers with the new watcher.
                SetRegistered(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            LogDormantOnce($"status-area icon unavailable: {exception.GetType().Name}");
        }
        finally
        {
            // Every exit path, including cancellation and connection failure, leaves IsRegistered
            // false and IsSettled true.
            SetRegistered(false);
        }
    }

    private async Task RegisterWithWatcherAsync(Tmds.DBus.Protocol.DBusConnection connection)
    {
        await connection.CallMethodAsync(CreateRegisterMessage(connection)).ConfigureAwait(false);
    }

    private static Tmds.DBus.Protocol.MessageBuffer CreateRegisterMessage(Tmds.DBus.Protocol.DBusConnection connection)
    {
        using var writer = connection.GetMessageWriter();
        // The watcher is given the object path of our item. The bus supplies our unique connection
        // name as the sender, so the path alone identifies the item.
        writer.WriteMethodCallHeader(
            WatcherService, WatcherPath, WatcherInterface, "RegisterStatusNotifierItem",
            signature: "s",
            flags: Tmds.DBus.Protocol.MessageFlags.None);
        writer.WriteString(ItemPath);
        return writer.CreateMessage();
    }

    /// <summary>
    /// Only the first dormant reason is logged per tray, so a desktop that keeps lacking a host
    /// doesn't fill the log.
    /// </summary>
    private void LogDormantOnce(string detail)
    {
        if (_dormantLogged)
        {
            return;
        }

        _dormantLogged = true;
        DiagnosticLogBuffer.Shared.Add("debug", "tray", detail);
    }

    private void DispatchMenuClick(int id)
    {
        if (_quitting)
        {
            return;
        }

        // Unknown ids, status lines and separators map to no action and are ignored.
        var action = ActionFor(id, _actions);
        if (action is null)
        {
            return;
        }

        try
        {
            action();
        }
        catch (Exception exception)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "tray", $"menu action {id} threw: {exception.GetType().Name}");
        }
    }

    private static (int Width, int Height, byte[] Argb)[] BuildIconFrames()
    {
        try
        {
            using var stream = typeof(StatusNotifierTray).Assembly.GetManifestResourceStream("Scry.Assets.scry-icon-256.png");
            // A missing resource, an undecodable image or any exception gives an empty frame set.
            // The item is then exported with no pixmaps rather than failing.
            if (stream is null)
            {
                return Array.Empty<(int, int, byte[])>();
            }

            using var decoded = SKBitmap.Decode(stream);
            if (decoded is null)
            {
                return Array.Empty<(int, int, byte[])>();
            }

            var frames = new List<(int, int, byte[])>();

            // Two fixed sizes are offered, 22 and 48 px square, and the host picks among them. A
            // size that fails to resize is simply left out.
            foreach (var size in new[] { 22, 48 })
            {
                using var frame = decoded.Resize(
                    new SKImageInfo(size, size),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                if (frame is null)
                {
                    continue;
                }

                var argb = new byte[size * size * 4];
                var offset = 0;
                for (var y = 0; y < size; y++)
                {
                    for (var x = 0; x < size; x++)
                    {
                        var pixel = frame.GetPixel(x, y);
                        // Pixels are written in A, R, G, B byte order, the layout WithDot assumes.
                        argb[offset++] = pixel.Alpha;
                        argb[offset++] = pixel.Red;
                        argb[offset++] = pixel.Green;
                        argb[offset++] = pixel.Blue;
                    }
                }

                frames.Add((size, size, argb));
            }

            return frames.ToArray();
        }
        catch
        {
            return Array.Empty<(int, int, byte[])>();
        }
    }

    /// <summary>
    /// The tracking wrapper exported on our tray paths, so the shutdown drain can watch bus
    /// activity without drifting the underlying handler's logic.
    /// </summary>
    private sealed class ActivityTrackingHandler(StatusNotifierTray owner, IPathMethodHandler inner)
        : IPathMethodHandler
    {
        public string Path => inner.Path;
        public bool HandlesChildPaths => inner.HandlesChildPaths;

        public async ValueTask HandleMethodAsync(MethodContext context)
        {
            // The depth and in-flight count go up before the inner handler runs, and Touch stamps
            // the start. The finally block undoes both and stamps again, even when the handler
            // throws. The drain's quiet window is measured from the end of the last call.
            _handlerDepth++;
            Interlocked.Increment(ref owner._inFlightHandlerCalls);
            owner.Touch();
            try
            {
                await inner.HandleMethodAsync(context).ConfigureAwait(false);
            }
            finally
            {
                owner.Touch();
                Interlocked.Decrement(ref owner._inFlightHandlerCalls);
                _handlerDepth--;
            }
        }
    }

    /// <summary>
    /// One-way calls get no reply at all, because replying to a no-reply message is not allowed.
    /// </summary>
    private static void ReplyEmpty(MethodContext context)
    {
        if (context.NoReplyExpected)
        {
            return;
        }

        using var writer = context.CreateReplyWriter(string.Empty);
        context.Reply(writer.CreateMessage());
    }

    // ------------------------------------------------------------------
    // org.kde.StatusNotifierItem
    // ------------------------------------------------------------------

    private sealed class ItemHandler : IPathMethodHandler
    {
        private static readonly ReadOnlyMemory<byte> IntrospectXml = Encoding.UTF8.GetBytes(
            "<interface name=\"org.kde.StatusNotifierItem\">" +
            "<property name=\"Category\" type=\"s\" access=\"read\"/>" +
            "<property name=\"Id\" type=\"s\" access=\"read\"/>" +
            "<property name=\"Title\" type=\"s\" access=\"read\"/>" +
            "<property name=\"Status\" type=\"s\" access=\"read\"/>" +
            "<property name=\"WindowId\" type=\"i\" access=\"read\"/>" +
            "<property name=\"IconName\" type=\"s\" access=\"read\"/>" +
            "<property name=\"IconPixmap\" type=\"a(iiay)\" access=\"read\"/>" +
            "<property name=\"AttentionIconName\" type=\"s\" access=\"read\"/>" +
            "<property name=\"OverlayIconName\" type=\"s\" access=\"read\"/>" +
            "<property name=\"ToolTip\" type=\"(sa(iiay)ss)\" access=\"read\"/>" +
            "<property name=\"ItemIsMenu\" type=\"b\" access=\"read\"/>" +
            "<property name=\"Menu\" type=\"o\" access=\"read\"/>" +
            "<method name=\"Activate\"><arg name=\"x\" type=\"i\" direction=\"in\"/><arg name=\"y\" type=\"i\" direction=\"in\"/></method>" +
            "<method name=\"SecondaryActivate\"><arg name=\"x\" type=\"i\" direction=\"in\"/><arg name=\"y\" type=\"i\" direction=\"in\"/></method>" +
            "<method name=\"ContextMenu\"><arg name=\"x\" type=\"i\" direction=\"in\"/><arg name=\"y\" type=\"i\" direction=\"in\"/></method>" +
            "<method name=\"Scroll\"><arg name=\"delta\" type=\"i\" direction=\"in\"/><arg name=\"orientation\" type=\"s\" direction=\"in\"/></method>" +
            "<signal name=\"NewIcon\"/>" +
            "<signal name=\"NewToolTip\"/>" +
            "</interface>");

        private readonly StatusNotifierTray _tray;

        public ItemHandler(StatusNotifierTray tray)
        {
            _tray = tray;
        }

        public string Path => ItemPath;
        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var request = context.Request;
            if (context.IsDBusIntrospectRequest)
            {
                context.ReplyIntrospectXml(new[] { IntrospectXml }, new List<string>());
                return ValueTask.CompletedTask;
            }

            if (context.IsPropertiesInterfaceRequest)
            {
                HandleProperties(context);
                return ValueTask.CompletedTask;
            }

            var iface = request.InterfaceAsString;
            // A call with no interface name is accepted as ours, as the bus allows callers to omit
            // it.
            if (iface is ItemInterfaceKde or ItemInterfaceFreedesktop or null or "")
            {
                switch (request.MemberAsString)
                {
                    case "Activate":
                    case "SecondaryActivate":
                        // ItemIsMenu is false, so a primary click is "open" — raise the
                        // window, the same as choosing Open Scry.
                        _tray.DispatchMenuClick(1);
                        ReplyEmpty(context);
                        return ValueTask.CompletedTask;
                    case "ContextMenu":
                    case "Scroll":
                    // These are acknowledged with an empty reply and have no effect, since the
                    // item has no context menu, scroll or activation-token behaviour of its own.
                    case "ProvideXdgActivationToken":
                        ReplyEmpty(context);
                        return ValueTask.CompletedTask;
                }
            }

            if (!context.NoReplyExpected)
            {
                context.ReplyUnknownMethodError();
            }

            return ValueTask.CompletedTask;
        }

        private void HandleProperties(MethodContext context)
        {
            var request = context.Request;
            var member = request.MemberAsString;
            var reader = request.GetBodyReader();
            // The Properties body starts with the interface name. An empty name is served as the
            // item interface, and any other name gets an empty GetAll and InvalidArgs from Get.
            var iface = reader.ReadString();
            var servesItem = iface is ItemInterfaceKde or ItemInterfaceFreedesktop or "";

            if (member == "GetAll")
            {
                using var writer = context.CreateReplyWriter("a{sv}");
                writer.WriteDictionary(servesItem ? BuildPropertiesSafe() : new Dictionary<string, VariantValue>());
                context.Reply(writer.CreateMessage());
                return;
            }

            if (member == "Get")
            {
                var property = reader.ReadString();
                if (servesItem && BuildPropertiesSafe().TryGetValue(property, out var value))
                {
                    using var writer = context.CreateReplyWriter("v");
                    writer.WriteVariant(value);
                    context.Reply(writer.CreateMessage());
                }
                else if (!context.NoReplyExpected)
                {
                    context.ReplyError("org.freedesktop.DBus.Error.InvalidArgs", $"Unknown property {property}");
                }

                return;
            }

            if (!context.NoReplyExpected)
            {
                context.ReplyError("org.freedesktop.DBus.Error.PropertyReadOnly", "Properties are read-only");
            }
        }

        private Dictionary<string, VariantValue> BuildProperties()
        {
            var pixmaps = new Array<Struct<int, int, Array<byte>>>();

            // Re-resolved on every read, so the icon and tooltip follow the current dot.
            var dot = _tray.CurrentDot();
            foreach (var (width, height, argb) in _tray.FramesFor(dot))
            {
                pixmaps.Add(Struct.Create(width, height, new Array<byte>(argb)));
            }

            var tooltipPixmaps = new Array<Struct<int, int, Array<byte>>>();
            return new Dictionary<string, VariantValue>
            {
                ["Category"] = VariantValue.String("ApplicationStatus"),
                ["Id"] = VariantValue.String("scry"),
                ["Title"] = VariantValue.String("Scry"),
                ["Status"] = VariantValue.String("Active"),
                ["WindowId"] = VariantValue.Int32(0),

                // No theme glyph exists: the pixmap set is authoritative, and an
                // empty-but-valid IconName avoids a "failed to load icon" warning.
                ["IconName"] = VariantValue.String(string.Empty),
                ["IconPixmap"] = pixmaps.AsVariantValue(),
                ["AttentionIconName"] = VariantValue.String(string.Empty),
                ["OverlayIconName"] = VariantValue.String(string.Empty),
                ["ToolTip"] = VariantValue.Struct(
                    VariantValue.String(string.Empty),
                    tooltipPixmaps.AsVariantValue(),
                    VariantValue.String(TitleFor(dot)),
                    VariantValue.String(string.Empty)),
                ["ItemIsMenu"] = VariantValue.Bool(false),
                ["Menu"] = VariantValue.ObjectPath(new ObjectPath(MenuPath)),
            };
        }

        private Dictionary<string, VariantValue> BuildPropertiesSafe()
        {
            try
            {
                return BuildProperties();
            }
            catch (Exception exception)
            {
                // A pixmap-set serialization fault would otherwise drop the whole
                // item; degrade to a named, menu-bearing icon-less item instead.
                DiagnosticLogBuffer.Shared.Add("warn", "tray", "Tray property serialization failed; serving iconless fallback.", exception);
                // The fallback keeps the id, title and Menu path, so the item stays clickable and
                // its menu reachable even without pixmaps.
                return new Dictionary<string, VariantValue>
                {
                    ["Category"] = VariantValue.String("ApplicationStatus"),
                    ["Id"] = VariantValue.String("scry"),
                    ["Title"] = VariantValue.String("Scry"),
                    ["Status"] = VariantValue.String("Active"),
                    ["WindowId"] = VariantValue.Int32(0),
                    ["IconName"] = VariantValue.String("scry"),
                    ["ItemIsMenu"] = VariantValue.Bool(false),
                    ["Menu"] = VariantValue.ObjectPath(new ObjectPath(MenuPath)),
                };
            }
        }
    }

    // ------------------------------------------------------------------
    // com.canonical.dbusmenu
    // ------------------------------------------------------------------

    private sealed class MenuHandler : IPathMethodHandler
    {
        private static readonly ReadOnlyMemory<byte> IntrospectXml = Encoding.UTF8.GetBytes(
            "<interface name=\"com.canonical.dbusmenu\">" +
            "<property name=\"Version\" type=\"u\" access=\"read\"/>" +
            "<property name=\"TextDirection\" type=\"s\" access=\"read\"/>" +
            "<property name=\"Status\" type=\"s\" access=\"read\"/>" +
            "<property name=\"IconThemePath\" type=\"as\" access=\"read\"/>" +
            "<method name=\"GetLayout\">" +
            "<arg type=\"i\" name=\"parentId\" direction=\"in\"/>" +
            "<arg type=\"i\" name=\"recursionDepth\" direction=\"in\"/>" +
            "<arg type=\"as\" name=\"propertyNames\" direction=\"in\"/>" +
            "<arg type=\"u\" name=\"revision\" direction=\"out\"/>" +
            "<arg type=\"(ia{sv}av)\" name=\"layout\" direction=\"out\"/>" +
            "</method>" +
            "<method name=\"GetGroupProperties\">" +
            "<arg type=\"ai\" name=\"ids\" direction=\"in\"/>" +
            "<arg type=\"as\" name=\"propertyNames\" direction=\"in\"/>" +
            "<arg type=\"a(ia{sv})\" name=\"properties\" direction=\"out\"/>" +
            "</method>" +
            "<method name=\"GetProperty\">" +
            "<arg type=\"i\" name=\"id\" direction=\"in\"/>" +
            "<arg type=\"s\" name=\"name\" direction=\"in\"/>" +
            "<arg type=\"v\" name=\"value\" direction=\"out\"/>" +
            "</method>" +
            "<method name=\"Event\">" +
            "<arg type=\"i\" name=\"id\" direction=\"in\"/>" +
            "<arg type=\"s\" name=\"eventId\" direction=\"in\"/>" +
            "<arg type=\"v\" name=\"data\" direction=\"in\"/>" +
            "<arg type=\"u\" name=\"timestamp\" direction=\"in\"/>" +
            "</method>" +
            "<method name=\"EventGroup\">" +
            "<arg type=\"a(isvu)\" name=\"events\" direction=\"in\"/>" +
            "<arg type=\"ai\" name=\"idErrors\" direction=\"out\"/>" +
            "</method>" +
            "<method name=\"AboutToShow\">" +
            "<arg type=\"i\" name=\"id\" direction=\"in\"/>" +
            "<arg type=\"b\" name=\"needUpdate\" direction=\"out\"/>" +
            "</method>" +
            "<method name=\"AboutToShowGroup\">" +
            "<arg type=\"ai\" name=\"ids\" direction=\"in\"/>" +
            "<arg type=\"ai\" name=\"updatesNeeded\" direction=\"out\"/>" +
            "<arg type=\"ai\" name=\"idErrors\" direction=\"out\"/>" +
            "</method>" +
            "<signal name=\"LayoutUpdated\">" +
            "<arg type=\"u\" name=\"revision\"/>" +
            "<arg type=\"i\" name=\"parent\"/>" +
            "</signal>" +
            "</interface>");

        private readonly StatusNotifierTray _tray;

        public MenuHandler(StatusNotifierTray tray)
        {
            _tray = tray;
        }

        public string Path => MenuPath;
        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var request = context.Request;
            if (context.IsDBusIntrospectRequest)
            {
                context.ReplyIntrospectXml(new[] { IntrospectXml }, new List<string>());
                return ValueTask.CompletedTask;
            }

            if (context.IsPropertiesInterfaceRequest)
            {
                HandleProperties(context);
                return ValueTask.CompletedTask;
            }

            var iface = request.InterfaceAsString;
            if (iface is MenuInterface or null or "")
            {
                switch (request.MemberAsString)
                {
                    case "GetLayout":
                        ReplyLayout(context);
                        return ValueTask.CompletedTask;
                    case "GetGroupProperties":
                        ReplyGroupProperties(context);
                        return ValueTask.CompletedTask;
                    case "GetProperty":
                        ReplyItemProperty(context);
                        return ValueTask.CompletedTask;
                    case "Event":
                        HandleEvent(context);
                        return ValueTask.CompletedTask;
                    case "EventGroup":
                        HandleEventGroup(context);
                        return ValueTask.CompletedTask;
                    case "AboutToShow":
                        {
                            // No lazy submenus: nothing needs a refresh on open.
                            using var writer = context.CreateReplyWriter("b");
                            writer.WriteBool(false);
                            context.Reply(writer.CreateMessage());
                            return ValueTask.CompletedTask;
                        }

                    case "AboutToShowGroup":
                        {
                            using var writer = context.CreateReplyWriter("aiai");
                            // Both arrays are empty: no row needs an update and no id is reported
                            // as an error.
                            writer.WriteArray(Array.Empty<int>());
                            writer.WriteArray(Array.Empty<int>());
                            context.Reply(writer.CreateMessage());
                            return ValueTask.CompletedTask;
                        }
                }
            }

            if (!context.NoReplyExpected)
            {
                context.ReplyUnknownMethodError();
            }

            return ValueTask.CompletedTask;
        }

        private static void HandleProperties(MethodContext context)
        {
            var request = context.Request;
            var member = request.MemberAsString;
            var reader = request.GetBodyReader();
            var iface = reader.ReadString();
            // An empty interface name is served as the menu interface, mirroring the item handler.
            var servesMenu = iface is MenuInterface or "";
            var properties = new Dictionary<string, VariantValue>
            {
                ["Version"] = VariantValue.UInt32(3),
                ["TextDirection"] = VariantValue.String("ltr"),
                ["Status"] = VariantValue.String("normal"),
                ["IconThemePath"] = VariantValue.Array(Array.Empty<string>()),
            };

            if (member == "GetAll")
            {
                using var writer = context.CreateReplyWriter("a{sv}");
                writer.WriteDictionary(servesMenu ? properties : new Dictionary<string, VariantValue>());
                context.Reply(writer.CreateMessage());
                return;
            }

            if (member == "Get")
            {
                var property = reader.ReadString();
                if (servesMenu && properties.TryGetValue(property, out var value))
                {
                    using var writer = context.CreateReplyWriter("v");
                    writer.WriteVariant(value);
                    context.Reply(writer.CreateMessage());
                }
                else if (!context.NoReplyExpected)
                {
                    context.ReplyError("org.freedesktop.DBus.Error.InvalidArgs", $"Unknown property {property}");
                }

                return;
            }

            if (!context.NoReplyExpected)
            {
                context.ReplyError("org.freedesktop.DBus.Error.PropertyReadOnly", "Properties are read-only");
            }
        }

        private void ReplyLayout(MethodContext context)
        {
            var reader = context.Request.GetBodyReader();
            var parentId = reader.ReadInt32();

            using var writer = context.CreateReplyWriter("u(ia{sv}av)");
            var entries = _tray.CurrentMenu();

            // Record the served layout and read its revision under one lock, so a concurrent
            // Refresh can't interleave between the two.
            uint revision;
            // ReplyLayout also writes _announcedMenu. A layout the host has just fetched counts as
            // announced, so the next Refresh skips a LayoutUpdated for rows the host already
            // holds.
            lock (_tray._menuGate)
            {
                _tray._announcedMenu = MenuFingerprint(entries);
                // The revision is read, not bumped: serving a layout doesn't change it. Only
                // Refresh advances it when the rows differ from the last served or announced
                // fingerprint.
                revision = _tray._menuRevision;
            }

            writer.WriteUInt32(revision);
            writer.WriteStructureStart();
            // Parent 0 returns the whole flat menu as children of the root. Every row is a leaf,
            // so its own child array is empty.
            if (parentId == 0)
            {
                writer.WriteInt32(0);
                writer.WriteDictionary(new Dictionary<string, VariantValue>
                {
                    ["children-display"] = VariantValue.String("submenu"),
                });
                var start = writer.WriteArrayStart(DBusType.Variant);
                foreach (var entry in entries)
                {
                    writer.WriteVariant(MenuEntryVariant(entry));
                }

                writer.WriteArrayEnd(start);
            }
            else
            {
                // A non-zero parent returns that row's properties with no children. An id not in
                // the current menu gets an empty property dictionary, not an error.
                writer.WriteInt32(parentId);
                var props = new Dictionary<string, VariantValue>();
                foreach (var entry in entries)
                {
                    if (entry.Id == parentId)
                    {
                        props = MenuItemProps(entry);
                        break;
                    }
                }

                writer.WriteDictionary(props);
                var start = writer.WriteArrayStart(DBusType.Variant);
                writer.WriteArrayEnd(start);
            }

            context.Reply(writer.CreateMessage());
        }

        private static VariantValue MenuEntryVariant(TrayMenuItem entry)
        {
            var props = new Dict<string, VariantValue>();
            foreach (var kv in MenuItemProps(entry))
            {
                props.Add(kv.Key, kv.Value);
            }

            return VariantValue.Struct(
                VariantValue.Int32(entry.Id),
                props.AsVariantValue(),
                VariantValue.ArrayOfVariant(new List<VariantValue>()));
        }

        private static Dictionary<string, VariantValue> MenuItemProps(TrayMenuItem entry)
        {
            if (entry.IsSeparator)
            {
                return new Dictionary<string, VariantValue>
                {
                    ["type"] = VariantValue.String("separator"),
                };
            }

            var props = new Dictionary<string, VariantValue>
            {

                // "_" is the mnemonic marker in dbusmenu labels; a literal
                // underscore is doubled.
                ["label"] = VariantValue.String(entry.Label.Replace("_", "__")),
                ["enabled"] = VariantValue.Bool(entry.Enabled),
                ["visible"] = VariantValue.Bool(true),
            };
            if (entry.Checked is { } on)
            {
                props["toggle-type"] = VariantValue.String("checkmark");
                // A check row is exported as a checkmark, with toggle-state 1 when on and 0 when
                // off. Rows with Checked null carry no toggle properties at all.
                props["toggle-state"] = VariantValue.Int32(on ? 1 : 0);
            }

            return props;
        }

        private void ReplyGroupProperties(MethodContext context)
        {
            var reader = context.Request.GetBodyReader();
            var ids = reader.ReadArrayOfInt32();
            using var writer = context.CreateReplyWriter("a(ia{sv})");
            var start = writer.WriteArrayStart(DBusType.Struct);
            foreach (var entry in _tray.CurrentMenu())
            {
                // An empty id list asks for every row. Otherwise only the requested ids are
                // returned, and unknown ids are skipped silently.
                if (ids.Length == 0 || Array.IndexOf(ids, entry.Id) >= 0)
                {
                    writer.WriteStructureStart();
                    writer.WriteInt32(entry.Id);
                    writer.WriteDictionary(MenuItemProps(entry));
                }
            }

            writer.WriteArrayEnd(start);
            context.Reply(writer.CreateMessage());
        }

        private void ReplyItemProperty(MethodContext context)
        {
            var reader = context.Request.GetBodyReader();
            var id = reader.ReadInt32();
            var name = reader.ReadString();
            VariantValue value = VariantValue.String(string.Empty);
            foreach (var entry in _tray.CurrentMenu())
            {
                if (entry.Id != id)
                {
                    continue;
                }

                // A separator reports type "separator" and every other row "standard". Names that
                // MenuItemProps doesn't set fall back to true for enabled/visible and to an empty
                // string otherwise. An unknown id yields the empty string.
                value = name == "type" && entry.IsSeparator
                    ? VariantValue.String("separator")
                    : name == "type"
                        ? VariantValue.String("standard")
                        : MenuItemProps(entry).TryGetValue(name, out var found)
                            ? found
                            : name is "enabled" or "visible" ? VariantValue.Bool(true) : VariantValue.String(string.Empty);
                break;
            }

            using var writer = context.CreateReplyWriter("v");
            writer.WriteVariant(value);
            context.Reply(writer.CreateMessage());
        }

        private void HandleEvent(MethodContext context)
        {
            var reader = context.Request.GetBodyReader();
            var id = reader.ReadInt32();
            var eventId = reader.ReadString();
            // Any other event id is acknowledged with an empty reply and otherwise ignored.
            if (eventId == "clicked")
            {
                _tray.DispatchMenuClick(id);
            }

            ReplyEmpty(context);
        }

        private void HandleEventGroup(MethodContext context)
        {
            var reader = context.Request.GetBodyReader();
            // Each EventGroup element is an (isvu) struct. The variant and timestamp are read only
            // to advance the reader to the next element, and AlignStruct must run before each one.
            // The reply's idErrors array is always empty.
            var end = reader.ReadArrayStart(DBusType.Struct);
            while (reader.HasNext(end))
            {
                reader.AlignStruct();
                var id = reader.ReadInt32();
                var eventId = reader.ReadString();
                reader.ReadVariantValue();
                reader.ReadUInt32();
                // Only "clicked" dispatches. Hover, open and close events are read and ignored.
                if (eventId == "clicked")
                {
                    _tray.DispatchMenuClick(id);
                }
            }

            using var writer = context.CreateReplyWriter("ai");
            writer.WriteArray(Array.Empty<int>());
            context.Reply(writer.CreateMessage());
        }
    }
}

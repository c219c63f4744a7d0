using System.Diagnostics;
using Scry.Services;
using Tmds.DBus.Protocol;

namespace Scry.Tests;

/// <summary>The status-area tray on a private session bus (dbus-daemon): it registers with a watcher and runs its menu actions.</summary>
public sealed class TrayTests
{
    /// <summary>A StatusNotifierWatcher that accepts every item and remembers who registered.</summary>
    private sealed class Watcher : IPathMethodHandler
    {
        public TaskCompletionSource<string> Registered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Path => "/StatusNotifierWatcher";
        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            if (context.Request.MemberAsString == "RegisterStatusNotifierItem")
            {
                Registered.TrySetResult(context.Request.SenderAsString!);
                context.Reply(context.CreateReplyWriter(null).CreateMessage());
            }
            else context.ReplyUnknownMethodError();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>The dbusmenu "clicked" event a status-area host sends for menu item <paramref name="id"/>.</summary>
    private static MessageBuffer MenuClick(DBusConnection bus, string item, int id)
    {
        using var writer = bus.GetMessageWriter();
        writer.WriteMethodCallHeader(item, "/MenuBar", "com.canonical.dbusmenu", "Event", "isvu");
        writer.WriteInt32(id);
        writer.WriteString("clicked");
        writer.WriteVariantInt32(0);
        writer.WriteUInt32(0);
        return writer.CreateMessage();
    }

    [Fact]
    public async Task RegistersWithTheWatcherAndRunsTheSettingsAction()
    {
        using var daemon = Process.Start(new ProcessStartInfo("dbus-daemon", "--session --nofork --print-address=1")
            { RedirectStandardOutput = true })!;
        try
        {
            var address = daemon.StandardOutput.ReadLine()!;
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", address);
            using var bus = new DBusConnection(address);
            await bus.ConnectAsync();
            var watcher = new Watcher();
            bus.AddMethodHandler(watcher);
            await bus.RequestNameAsync("org.kde.StatusNotifierWatcher", RequestNameOptions.Default);
            var settingsOpened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            using var tray = StatusNotifierTray.Start(new StatusNotifierTray.TrayActions(
                () => { }, () => { }, () => { }, () => { }, () => { }, OpenSettings: () => settingsOpened.TrySetResult()));
            var item = await watcher.Registered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            for (var i = 0; i < 100 && !tray.IsRegistered; i++) await Task.Delay(50);
            Assert.True(tray.IsRegistered);

            await bus.CallMethodAsync(MenuClick(bus, item, 6));
            await settingsOpened.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            daemon.Kill();
        }
    }
}

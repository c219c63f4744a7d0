using System.Diagnostics;
using System.Net.Sockets;
using ScryLinuxHost.Service;
using ScryLinuxHost.Shared.Ipc;

namespace ScryLinuxHost.Service.Tests;

/// <summary>The service's command-line jobs, run through Program.Main (and, for the run job, the built program).</summary>
public class ProgramJobTests
{
    private static async Task<(int Code, string Output)> RunMainAsync(params string[] args)
    {
        var output = new StringWriter();
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try { return (await Program.Main(args), output.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    private static string Payload()
    {
        var dir = Directory.CreateTempSubdirectory("scry-payload-").FullName;
        File.WriteAllText(Path.Combine(dir, "Scry.Host"), "#!/bin/sh\n");
        File.WriteAllText(Path.Combine(dir, "Scry.HostAgent"), "#!/bin/sh\n");
        return dir;
    }

    [Fact]
    public async Task Help_PrintsUsage()
    {
        var (code, output) = await RunMainAsync("--help");
        Assert.Equal(0, code);
        Assert.Contains("--install-service", output);
        Assert.Contains("--root <dir>", output);
    }

    [Fact]
    public async Task DryRunInstallAndUninstall_NameTheFilesButWriteNothing()
    {
        var root = Directory.CreateTempSubdirectory("scry-root-").FullName;
        var (code, output) = await RunMainAsync("--install-service", "--dry-run", "--root", root, "--from", Payload());
        Assert.Equal(0, code);
        Assert.Contains($"(dry-run) write {root}/etc/systemd/system/scry-host.service", output);
        Assert.Contains("install staged OK", output);
        (code, output) = await RunMainAsync("--uninstall-service", "--dry-run", "--root", root);
        Assert.Equal(0, code);
        Assert.Contains($"(dry-run) rm -rf {root}/opt/scry", output);
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public async Task IsolatedInstall_StagesEmbeddedAssets_AndUninstallRemovesThem()
    {
        var root = Directory.CreateTempSubdirectory("scry-root-").FullName;
        Assert.Equal(0, (await RunMainAsync("--install-service", "--root", root, "--from", Payload())).Code);
        Assert.Contains("ExecStart=/opt/scry/Scry.Host", File.ReadAllText($"{root}/etc/systemd/system/scry-host.service"));
        Assert.Contains("KERNEL==\"uinput\"", File.ReadAllText($"{root}/etc/udev/rules.d/70-scry-uinput.rules"));
        Assert.Contains("/opt/scry/scry-install-service", File.ReadAllText($"{root}/usr/share/polkit-1/actions/dev.bravely.scry.install-service.policy"));
        Assert.True(File.Exists($"{root}/opt/scry/scry-restart-service"));

        Assert.Equal(0, (await RunMainAsync("--uninstall-service", "--root", root)).Code);
        Assert.False(File.Exists($"{root}/etc/systemd/system/scry-host.service"));
        Assert.False(Directory.Exists($"{root}/opt/scry"));
    }

    [Fact]
    public void InstallWithoutPrivilegeOrIsolation_IsRefused_AndBadArgumentsExitTwo()
    {
        Assert.Equal(2, Install.ServiceInstaller.Run(new[] { "--install-service", "--root" }));
        if (Environment.UserName != "root")
            Assert.Equal(1, Install.ServiceInstaller.Run(new[] { "--install-service" }));
    }

    /// <summary>
    /// The no-argument run as a normal user (uid 1500 through setpriv when the test runs as root):
    /// the control socket appears in the fallback dir and a control client's hello is answered with HOST_STATUS.
    /// </summary>
    [Fact]
    public async Task Run_AsNormalUser_AnswersControlHelloWithHostStatus()
    {
        var home = Directory.CreateTempSubdirectory("scry-run-").FullName;
        var runtimeDir = Path.Combine(home, "run");
        Directory.CreateDirectory(runtimeDir);
        var asRoot = Environment.UserName == "root";
        // The service keeps /run/scry whenever that dir already exists (a root run left it), so a
        // root test hides /run behind a private tmpfs for the child before dropping to uid 1500.
        var command = $"exec dotnet exec '{typeof(Program).Assembly.Location}'";
        if (asRoot)
        {
            foreach (var p in new[] { home, runtimeDir }) File.SetUnixFileMode(p, (UnixFileMode)0b111_111_111);
            command = "mount -t tmpfs -o mode=755 tmpfs /run && exec setpriv --reuid=1500 --regid=1500 --clear-groups "
                + command["exec ".Length..];
        }
        var psi = new ProcessStartInfo(asRoot ? "unshare" : "sh") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in asRoot ? new[] { "--mount", "--propagation", "private", "sh", "-c", command } : new[] { "-c", command })
            psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment["DOTNET_CLI_HOME"] = home;
        psi.Environment["XDG_RUNTIME_DIR"] = runtimeDir;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        psi.Environment["SCRY_RELAY_URL"] = "http://127.0.0.1:9";
        psi.Environment["DBUS_SYSTEM_BUS_ADDRESS"] = "unix:path=" + Path.Combine(home, "no-bus");

        using var service = Process.Start(psi)!;
        var log = new System.Text.StringBuilder();
        service.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        service.BeginOutputReadLine();
        try
        {
            var socketPath = Path.Combine(runtimeDir, "scry", "host-control.sock");
            for (var i = 0; i < 300 && !File.Exists(socketPath); i++) await Task.Delay(100);
            Assert.True(File.Exists(socketPath), "no control socket; service log:\n" + log);

            using var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await sock.ConnectAsync(new UnixDomainSocketEndPoint(socketPath));
            using var stream = new NetworkStream(sock);
            using var writer = new IpcFrameWriter(stream);
            await writer.WriteAsync(IpcEnvelopeFactory.Build("ControlHello", new ControlHelloBody("test")));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var (env, _) = await new IpcFrameReader(stream).ReadAsync(timeout.Token);

            Assert.Equal("HOST_STATUS", env.Type);
            var status = IpcEnvelopeFactory.BodyAs<HostStatusBody>(env);
            Assert.False(status.Advertising);
            Assert.Equal("Not sharing", status.StatusLabel);
        }
        finally
        {
            service.Kill(entireProcessTree: true);
            await service.WaitForExitAsync();
        }
    }
}

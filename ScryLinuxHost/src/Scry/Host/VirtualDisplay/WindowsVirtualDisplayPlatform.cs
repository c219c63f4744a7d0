/*
 * Prepares and drives a software-enumerated display device on Windows, then reports on it and
 * cleans up after it. Create first writes the driver's settings, which means a locked-down folder,
 * an XML file inside it, and registry path values. It then asks SwDeviceCreate for the device and
 * polls the config manager until a child of the adapter has started. Close and Create share the
 * one device handle in _device, and Close runs its teardown at most once per handle. The static
 * helpers let setup code report on the environment and remove settings and stale device entries
 * without an instance.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Scry.Shared.Displays;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Scry.Host.VirtualDisplay;

// The second display's switchboard for Windows. The attach and detach go
// straight to SwDeviceCreate and SwDeviceClose; the answers are read with
// CM_/SetupDi calls; the settings folder is made with its ACL written
// directly. The device the attach creates is taken down by its own
// reversal; the settings files are removed with their folder. And the
// screen is the driver's to make: asked for, it can take a while.
[SupportedOSPlatform("windows")]
public sealed class WindowsVirtualDisplayPlatform : IVirtualDisplayPlatform
{
    /// <summary>
    /// Upper bound on how long Create polls for a started monitor. At 25 ms per poll that is
    /// roughly 200 checks before it gives up.
    /// </summary>
    private static readonly TimeSpan MonitorTimeout = TimeSpan.FromSeconds(5);

    // The driver takes the screen away when its adapter leaves; wait for
    // that much.
    private static readonly TimeSpan DepartureTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Combined in CreateInner as 1 | 2 | 8 = 11, so the device is removable, installs silently and
    /// needs a driver.
    /// </summary>
    private const uint SwdeviceCapabilitiesRemovable = 1;
    private const uint SwdeviceCapabilitiesSilentInstall = 2;
    private const uint SwdeviceCapabilitiesDriverRequired = 8;
    /// <summary>
    /// Config-manager return and status values. CrSuccess is the value every CM_ call here returns
    /// on success; DnStarted and DnHasProblem are bits tested in the status word.
    /// </summary>
    private const uint CmLocateDevnodeNormal = 0;
    private const uint CrSuccess = 0;
    private const uint DnStarted = 8;
    private const uint DnHasProblem = 1024;
    /// <summary>
    /// SetupDi enumeration flags. DigcfPresent limits a set to present devices; DigcfAllClasses
    /// without it also takes devices that are no longer present.
    /// </summary>
    private const uint DigcfPresent = 2;
    private const uint DigcfAllClasses = 4;
    private const uint SpdrpHardwareId = 1;

    /// <summary>
    /// Optional; every use goes through ?. so a null logger silently drops messages.
    /// </summary>
    private readonly ILogger? _log;
    private readonly string _bundleFolder;
    /// <summary>
    /// Lazy with its default thread-safety, so the bundle check runs and logs its warning once,
    /// however often Facts is called.
    /// </summary>
    private readonly Lazy<bool> _bundleIntact;
    /// <summary>
    /// Handle from SwDeviceCreate; zero means no device is held. CreateInner sets it and Close
    /// swaps it back to zero.
    /// </summary>
    private nint _device;

    public WindowsVirtualDisplayPlatform(
        ILogger<WindowsVirtualDisplayPlatform>? log = null,
        string? baseDirectory = null)
    {
        _log = log;
        // Without a baseDirectory, the bundle folder is looked for under the application's own
        // base directory.
        _bundleFolder = VirtualDisplayBundle.FolderIn(baseDirectory ?? AppContext.BaseDirectory);
        _bundleIntact = new Lazy<bool>(() =>
        {
            var problem = VirtualDisplayBundle.Problem(_bundleFolder);
            if (problem is not null)
            {
                _log?.LogWarning(
                    "Second display: the bundled files are not intact ({Problem})", problem);
            }
            return problem is null;
        });
    }

    /// <summary>
    /// Path of the driver's INF inside the bundle folder; nothing here checks that it exists.
    /// </summary>
    public string InfPath => Path.Combine(_bundleFolder, "MttVDD.inf");

    /// <summary>
    /// Every field except BundleIntact is worked out again on each call. X64 needs both the OS and
    /// this process to be 64-bit x86, so a 32-bit process on an x64 OS reports false.
    /// </summary>
    public VirtualDisplayFacts Facts() => new(
        X64: RuntimeInformation.OSArchitecture == Architecture.X64
             && RuntimeInformation.ProcessArchitecture == Architecture.X64,
        SoftwareDeviceApi: HasSoftwareDeviceApi(),
        BundleIntact: _bundleIntact.Value,
        DriverStaged: VirtualDisplaySetup.IsStaged(),
        ForeignDevice: ForeignDevicePresent(_log),
        VddPath: VddPathOwner());

    public string? Create(PixelSize first)
    {
        // One at a time; cycling tears the old one down first.
        if (_device != nint.Zero)
        {
            Close();
        }
        // WriteSettings returns null on success, so the device is created only when the settings
        // are in place. Otherwise its error code, such as "foreign_vddpath", is returned unchanged
        // and no device is made. A null result from Create means success.
        return WriteSettings(first, _log) ?? CreateInner(first);

        string? CreateInner(PixelSize p)
        {
            // A multi-string ends with an empty string, hence the extra embedded terminator;
            // StringToHGlobalUni adds one more. The same buffer serves as both hardware and
            // compatible IDs.
            var hardwareIds = Marshal.StringToHGlobalUni("MttVDD\0\0");
            var instanceId = Marshal.StringToHGlobalUni("ScrySecondDisplay");
            var description = Marshal.StringToHGlobalUni("Scry Second Display");
            try
            {
                // Unset pointer fields stay zero. The three strings are unmanaged copies that
                // finally frees once the wait is over.
                var createInfo = new SwDeviceCreateInfo
                {
                    cbSize = (uint)Marshal.SizeOf<SwDeviceCreateInfo>(),
                    pszInstanceId = instanceId,
                    pszzHardwareIds = hardwareIds,
                    pszzCompatibleIds = hardwareIds,
                    CapabilityFlags = SwdeviceCapabilitiesRemovable
                                      | SwdeviceCapabilitiesSilentInstall
                                      | SwdeviceCapabilitiesDriverRequired,
                    pszDeviceDescription = description,
                };

                var watch = Stopwatch.StartNew();
                // The callback must stay in memory until the device is
                // closed (the API's rule); kernel32, the module that owns
                // the address, stays loaded.
                var hr = SwDeviceCreate(
                    "MttVDD", "HTREE\\ROOT\\0", ref createInfo, 0,
                    IntPtr.Zero, ModuleResidentCallback(), IntPtr.Zero, out var handle);
                // Any non-zero HRESULT is a failure and _device stays zero. For example, hr = -1
                // becomes "swdevicecreate_0xFFFFFFFF".
                if (hr != 0)
                {
                    return $"swdevicecreate_0x{hr:X8}";
                }

                // Stored before the wait, so a device whose monitor never appears is still torn
                // down by a later Close or the next Create.
                _device = handle;
                // Keeps the most recent non-zero problem code from any poll; a later clean reading
                // does not reset it.
                var worst = 0u;
                while (watch.Elapsed < MonitorTimeout)
                {
                    var state = AdapterState();
                    if (state.Problem != 0)
                    {
                        worst = state.Problem;
                    }
                    // Success needs a started child of the adapter, not just the adapter itself.
                    if (state.MonitorStarted)
                    {
                        _log?.LogInformation("Second display: device {Instance} with monitor {Monitor} in {Ms} ms",
                            "SWD\\MttVDD\\ScrySecondDisplay", state.Monitor, watch.ElapsedMilliseconds);
                        return null;
                    }
                    Thread.Sleep(25);
                }
                // If a poll ever saw problem 10, the result is "adapter_problem_10". If no problem
                // was seen and no monitor started within five seconds, it is "no_monitor".
                return worst != 0 ? $"adapter_problem_{worst}" : "no_monitor";
            }
            finally
            {
                Marshal.FreeHGlobal(hardwareIds);
                Marshal.FreeHGlobal(instanceId);
                Marshal.FreeHGlobal(description);
            }
        }
    }

    public void Close()
    {
        // The atomic swap makes only one caller get the non-zero handle, so SwDeviceClose runs
        // once even if Close is called concurrently or repeatedly.
        var handle = Interlocked.Exchange(ref _device, nint.Zero);
        if (handle == nint.Zero)
        {
            return;
        }
        var watch = Stopwatch.StartNew();
        // After the close, presence is polled every 25 ms for up to three seconds. The log records
        // the elapsed time whether or not the adapter actually left.
        SwDeviceClose(handle);
        // The screen leaves once the driver has let go.
        while (watch.Elapsed < DepartureTimeout && AdapterState().Present)
        {
            Thread.Sleep(25);
        }
        _log?.LogInformation("Second display: device closed; gone after {Ms} ms", watch.ElapsedMilliseconds);
    }

    // Prepare what the driver opens before it is created: the settings
    // folder, made with its ACL before anything can be written in it,
    // then the settings file, then the registry's path values.
    internal static string? WriteSettings(PixelSize first, ILogger? log)
    {
        // Ownership is checked before anything is touched, so a foreign VDDPATH leaves the folder,
        // the file and the registry as they were.
        var folder = VirtualDisplaySetup.SettingsFolder;
        try
        {
            var owner = VddPathOwner();
            // Someone else's settings box: not replaced.
            if (owner == Scry.Shared.Displays.VddPathOwner.Foreign)
            {
                return "foreign_vddpath";
            }
            // Returns null when the folder is ready, or a reason string that becomes this method's
            // result.
            var prepared = EnsureOwnedFolder(folder, log);
            if (prepared is not null)
            {
                return prepared;
            }
            WriteFileNoFollow(Path.Combine(folder, "vdd_settings.xml"),
                VirtualDisplayPolicy.SettingsXml(first));
            // Scry's remembered path is refreshed on every call, whether the vendor path is Unset
            // or already Ours.
            using (var scry = Registry.LocalMachine.CreateSubKey(
                "SOFTWARE\\Bravely\\Scry", true)!)
            {
                scry.SetValue("VirtualDisplaySettingsPath", folder,
                    RegistryValueKind.String);
            }
            // VDDPATH is written only when nobody has set it; a path that is already Ours is left
            // as it is.
            if (owner == Scry.Shared.Displays.VddPathOwner.Unset)
            {
                var parent = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MikeTheTech");
                // existed is true whenever the parent key could be opened; keepScry only closes
                // that handle. So the marker is written only when the parent did not exist before
                // this call.
                var existed = parent is not null && keepScry(parent);
                using var vendor = Registry.LocalMachine.CreateSubKey(
                    "SOFTWARE\\MikeTheTech\\VirtualDisplayDriver", true)!;
                vendor.SetValue("VDDPATH", folder, RegistryValueKind.String);
                // Scry's marker records that Scry made the key, so removal
                // takes a key Scry gave and never one someone else built.
                if (!existed)
                {
                    using var scry = Registry.LocalMachine.CreateSubKey(
                        "SOFTWARE\\Bravely\\Scry", true)!;
                    scry.SetValue("VirtualDisplayCreatedVendorKey", 1, RegistryValueKind.DWord);
                }
            }
            return null;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "Second display: writing its settings failed");
            return "settings_failed";
        }

        static bool keepScry(RegistryKey key)
        {
            key.Dispose();
            return true;
        }
    }

    internal static string? EnsureOwnedFolder(string folder, ILogger? log)
    {
        // A folder with no parent throws. Called from WriteSettings, that throw is caught and
        // reported as "settings_failed".
        var parent = Path.GetDirectoryName(folder)
                     ?? throw new ArgumentException("no parent", nameof(folder));
        // The parent is created first so the link test can run on a real path. A parent that is a
        // link stops everything before the folder is touched.
        Directory.CreateDirectory(parent);
        if (IsLink(parent))
        {
            return "settings_parent_is_link";
        }
        if (Directory.Exists(folder) || File.Exists(folder))
        {
            // A link where the folder is, or a file holding its name, is
            // removed rather than followed: writing into a link would put
            // the settings box somewhere else. A folder owned by SYSTEM or
            // Administrators is kept and given the ACL again; anything else
            // is deleted and made again, so a copied-in folder with somebody
            // else's rights is never kept.
            if (IsLink(folder))
            {
                log?.LogWarning("Second display: its settings folder was a link; removing the link");
                if (Directory.Exists(folder))
                {
                    // Non-recursive, so a directory link goes as a link and nothing it points to
                    // is walked.
                    Directory.Delete(folder, false);
                }
                else
                {
                    File.Delete(folder);
                }
            }
            else if (File.Exists(folder))
            {
                File.Delete(folder);
            }
            else if (!OwnedBySystemOrAdmins(folder))
            {
                log?.LogWarning(
                    "Second display: its settings folder was not made by Scry; making it again");
                // Recursive: a folder with any other owner is removed with all its contents before
                // it is made again.
                Directory.Delete(folder, true);
            }
        }
        // A new folder is created with this security in the same step. An existing one has its
        // rules replaced with the same set.
        var security = FolderSecurity();
        if (!Directory.Exists(folder))
        {
            new DirectoryInfo(folder).Create(security);
        }
        else
        {
            new DirectoryInfo(folder).SetAccessControl(security);
        }
        // Checked again after creating or re-securing, because the state before the check may not
        // be the state now. A link or an unexpected owner here gives "settings_folder_untrusted".
        if (IsLink(folder) || !OwnedBySystemOrAdmins(folder))
        {
            return "settings_folder_untrusted";
        }
        return null;
    }

    // SYSTEM and Administrators rule it; a standard user reads its
    // settings box, they cannot change them. The rights are inherited by
    // the files made inside it.
    internal static DirectorySecurity FolderSecurity()
    {
        var security = new DirectorySecurity();
        // Each rule inherits into subfolders and files without further flags, so everything
        // written inside gets the same rights.
        void Allow(WellKnownSidType who, FileSystemRights rights) =>
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(who, null), rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));

        // Administrators are made the owner, which OwnedBySystemOrAdmins later accepts.
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        // Only these, not the inherited rules that let the signed-in
        // user take the folder over.
        security.SetAccessRuleProtection(true, false);
        Allow(WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
        Allow(WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);
        // The local service account and ordinary users get read and execute only.
        Allow(WellKnownSidType.LocalServiceSid, FileSystemRights.ReadAndExecute);
        Allow(WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute);
        return security;
    }

    internal static bool IsLink(string path)
    {
        try
        {
            // GetAttributes works for folders as well as files, so one check covers both. A
            // missing path, or a missing folder on the way to it, counts as not a link.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    internal static bool OwnedBySystemOrAdmins(string folder)
    {
        // Reads only the owner section. A folder that does not exist makes this throw rather than
        // return false.
        var owner = new DirectoryInfo(folder)
            .GetAccessControl(AccessControlSections.Owner)
            .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        return owner is not null
               && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                   || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
    }

    // Written to a temp name and moved over the old one, with anything
    // in the way of either name removed first, so nothing in the folder
    // follows a link.
    internal static void WriteFileNoFollow(string path, string text)
    {
        // For example, ".../vdd_settings.xml" is written through ".../vdd_settings.xml.tmp".
        var temp = path + ".tmp";
        // CreateNew fails if anything already has the temp name, so a leftover file or link is
        // deleted first.
        if (File.Exists(temp) || IsLink(temp))
        {
            File.Delete(temp);
        }
        using (var stream = new FileStream(temp, FileMode.CreateNew,
                   FileAccess.Write, FileShare.None))
        {
            // UTF-8 without a byte-order mark.
            var bytes = new UTF8Encoding(false).GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
        if (IsLink(path))
        {
            File.Delete(path);
        }
        // Overwrites the target in one move. A link at the target was deleted just before, so the
        // move replaces the link, not whatever it points to.
        File.Move(temp, path, true);
    }

    // Whose the VDDPATH value is: absent, Scry's own remembered path, or
    // another supplier's.
    internal static VddPathOwner VddPathOwner()
    {
        string? current = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MikeTheTech\\VirtualDisplayDriver");
            current = key?.GetValue("VDDPATH") as string;
        }
        catch (Exception)
        {
            // An unreadable key is treated as absent, below.
        }
        // The verdict comes from VirtualDisplayPolicy.OwnerOf, comparing the live value, Scry's
        // remembered path and the current settings folder.
        var remembered = VirtualDisplaySetup.ReadScry("VirtualDisplaySettingsPath") as string;
        return VirtualDisplayPolicy.OwnerOf(current, remembered, VirtualDisplaySetup.SettingsFolder);
    }

    // Removes what Scry put in place: the driver path when it is Scry's,
    // the vendor key only when Scry made it and it is empty, and the
    // settings folder whatever it holds has grown to.
    internal static void RemoveSettings(Action<string> say)
    {
        try
        {
            // Must run before Scry's remembered path is deleted below, because the Ours verdict
            // depends on that remembered value.
            if (VddPathOwner() == Scry.Shared.Displays.VddPathOwner.Ours)
            {
                using (var vendor = Registry.LocalMachine.OpenSubKey(
                           "SOFTWARE\\MikeTheTech\\VirtualDisplayDriver", true))
                {
                    vendor?.DeleteValue("VDDPATH", false);
                    // Emptiness is read before the handle is closed, and the key is deleted only
                    // after closing, through a fresh call.
                    var empty = vendor is not null && vendor.ValueCount == 0 && vendor.SubKeyCount == 0;
                    vendor?.Dispose();
                    if (empty)
                    {
                        Registry.LocalMachine.DeleteSubKey("SOFTWARE\\MikeTheTech\\VirtualDisplayDriver", false);
                    }
                    say("display settings path removed");
                }
            }
            // The marker is read here, before the deletes below remove it. Only a DWORD of 1
            // counts; a missing or different value leaves the parent key alone.
            if (VirtualDisplaySetup.ReadScry("VirtualDisplayCreatedVendorKey") is int created
                && created == 1)
            {
                using (var visible = Registry.LocalMachine.OpenSubKey(
                           "SOFTWARE\\MikeTheTech"))
                {
                    // The parent key is deleted only if it has no values and no subkeys left,
                    // which requires the driver subkey to be gone already.
                    var visibleEmpty = visible is not null
                        && visible.ValueCount == 0
                        && visible.SubKeyCount == 0;
                    visible?.Dispose();
                    if (visibleEmpty)
                    {
                        Registry.LocalMachine.DeleteSubKey("SOFTWARE\\MikeTheTech", false);
                        say("display vendor key removed (Scry made it)");
                    }
                }
            }
            using (var scry = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Bravely\\Scry", true))
            {
                scry?.DeleteValue("VirtualDisplaySettingsPath", false);
                scry?.DeleteValue("VirtualDisplayCreatedVendorKey", false);
            }
            var folder = VirtualDisplaySetup.SettingsFolder;
            // Deleted recursively, together with any files added after Scry wrote its own.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
        catch (Exception ex)
        {
            say($"WARN: removing the display settings failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    // Device entries left behind and no longer present. Two kinds are
    // removed: any device whose parent is Scry's device, and Scry's own
    // instance; the children go first.
    internal static List<string> RemoveGhostDevices(Action<string> say)
    {
        var removed = new List<string>();
        // No class filter and no present-only flag, so the set also holds devices that are no
        // longer present.
        var set = SetupDiGetClassDevsW(nint.Zero, null, nint.Zero, DigcfAllClasses);
        // -1 is the invalid-handle value SetupDiGetClassDevsW returns on failure; nothing is
        // removed then.
        if (set == new nint(-1))
        {
            return removed;
        }
        try
        {
            // Removed only after the whole enumeration, each through a list
            // of its own: removing a device while the enumeration walks the
            // device list invalidates it.
            var children = new List<(uint Index, string Instance)>();
            var own = new List<(uint Index, string Instance)>();
            SpDevinfoData data = default;
            data.cbSize = (uint)Marshal.SizeOf<SpDevinfoData>();
            // Enumeration stops at the first index SetupDiEnumDeviceInfo rejects, which marks the
            // end of the set.
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                var idBuffer = new StringBuilder(512);
                if (!SetupDiGetDeviceInstanceIdW(set, ref data, idBuffer, idBuffer.Capacity, out _))
                {
                    continue;
                }
                var instanceId = idBuffer.ToString();
                // Absent only: a present device is still in use.
                if (CM_Locate_DevNodeW(out _, instanceId, CmLocateDevnodeNormal) == CrSuccess)
                {
                    continue;
                }
                if (string.Equals(instanceId, "SWD\\MttVDD\\ScrySecondDisplay",
                        StringComparison.OrdinalIgnoreCase))
                {
                    own.Add((i, instanceId));
                    continue;
                }
                // Devices whose parent cannot be found are skipped.
                if (CM_Get_Parent(out var parent, data.DevInst, 0) != CrSuccess)
                {
                    continue;
                }
                var parentId = DeviceId(parent);
                if (parentId is not null
                    && string.Equals(parentId, "SWD\\MttVDD\\ScrySecondDisplay",
                        StringComparison.OrdinalIgnoreCase))
                {
                    children.Add((i, instanceId));
                }
            }
            // Children come first, so an adapter entry is removed only after the entries under it.
            foreach (var (index, instanceId) in children.Concat(own))
            {
                // Each removal gets a fresh one-entry list, opened by instance ID, so the outer
                // set's indices are never used after a removal.
                var single = SetupDiCreateDeviceInfoList(nint.Zero, nint.Zero);
                if (single == new nint(-1))
                {
                    continue;
                }
                try
                {
                    SpDevinfoData entry = default;
                    entry.cbSize = (uint)Marshal.SizeOf<SpDevinfoData>();
                    if (SetupDiOpenDeviceInfoW(single, instanceId, nint.Zero, 0, ref entry)
                        && SetupDiRemoveDevice(single, ref entry))
                    {
                        removed.Add(instanceId);
                        say($"removed device entry {instanceId}");
                    }
                }
                finally
                {
                    SetupDiDestroyDeviceInfoList(single);
                }
            }
        }
        catch (Exception ex)
        {
            // Entries already removed stay in the returned list even when a later step fails.
            say($"WARN: removing the display's device entries failed ({ex.GetType().Name}: {ex.Message})");
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
        return removed;
    }

    private static string? DeviceId(uint devInst)
    {
        var buffer = new StringBuilder(512);
        // Returns null when the config manager reports any error.
        return CM_Get_Device_IDW(devInst, buffer, buffer.Capacity, 0) == CrSuccess
            ? buffer.ToString() : null;
    }

    // Whether Scry's adapter is there, its problem code if it has one, and
    // the first of its children that has started.
    private static DeviceState AdapterState()
    {
        if (CM_Locate_DevNodeW(out var adapter, "SWD\\MttVDD\\ScrySecondDisplay", CmLocateDevnodeNormal) != CrSuccess)
        {
            // The adapter is not present at all.
            return new DeviceState(false, 0, false, null);
        }
        CM_Get_DevNode_Status(out var status, out var problem, adapter, 0);
        // A problem is reported only when the status bit is set and the code is non-zero.
        if ((status & DnHasProblem) != 0 && problem != 0)
        {
            return new DeviceState(true, problem, false, null);
        }
        // The adapter is present but has no child yet, so no monitor.
        if (CM_Get_Child(out var child, adapter, 0) != CrSuccess)
        {
            return new DeviceState(true, 0, false, null);
        }
        var node = child;
        // Walks the adapter's children through sibling links and returns the first one whose
        // status shows it started. The end of the sibling chain means no monitor.
        while (true)
        {
            CM_Get_DevNode_Status(out var childStatus, out _, node, 0);
            if ((childStatus & DnStarted) != 0)
            {
                var buffer = new StringBuilder(512);
                // Its result is not checked, so a failed lookup leaves Monitor empty while
                // MonitorStarted is still true.
                CM_Get_Device_IDW(node, buffer, buffer.Capacity, 0);
                return new DeviceState(true, 0, true, buffer.ToString());
            }
            if (CM_Get_Sibling(out var sibling, node, 0) != CrSuccess)
            {
                break;
            }
            node = sibling;
        }
        return new DeviceState(true, 0, false, null);
    }

    // Another copy of the display driver among the present display adapters.
    internal static bool ForeignDevicePresent(ILogger? log)
    {
        var displayClass = new Guid("4d36e968-e325-11ce-bfc1-08002be10318");
        // Only present devices of the display adapter setup class, so entries left behind are not
        // counted.
        var set = SetupDiGetClassDevsW(ref displayClass, null, nint.Zero, DigcfPresent);
        if (set == new nint(-1))
        {
            return false;
        }
        try
        {
            var data = new SpDevinfoData { cbSize = (uint)Marshal.SizeOf<SpDevinfoData>() };
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
            {
                var idBuffer = new StringBuilder(512);
                if (!SetupDiGetDeviceInstanceIdW(set, ref data, idBuffer, idBuffer.Capacity, out _))
                {
                    continue;
                }
                var hardwareIds = HardwareIds(set, ref data);
                var instanceId = idBuffer.ToString();
                // VirtualDisplayPolicy decides from the instance ID and hardware IDs. The first
                // match logs and returns true at once.
                if (VirtualDisplayPolicy.IsForeignDevice(instanceId, hardwareIds))
                {
                    log?.LogInformation(
                        "Second display: another copy of the display driver is in use ({Instance}); not offered",
                        instanceId);
                    return true;
                }
            }
            return false;
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    private static List<string> HardwareIds(nint set, ref SpDevinfoData data)
    {
        var buffer = new byte[4096];
        // Fails for a property that is missing or larger than 4 KB. A size under 4 bytes holds
        // fewer than two UTF-16 characters, so both cases give an empty list.
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, SpdrpHardwareId, out _,
                buffer, buffer.Length, out var required) || required < 4)
        {
            return new List<string>();
        }
        // Only the reported bytes are decoded. For example, the bytes of "A\0B\0\0" split into "A"
        // and "B", with the empty entries dropped.
        return Encoding.Unicode.GetString(buffer, 0, required)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .ToList();
    }

    private static bool HasSoftwareDeviceApi()
    {
        try
        {
            // Reports the software-device API only when the library loads and both needed exports
            // are found. A load that throws also counts as absent.
            if (!NativeLibrary.TryLoad("cfgmgr32.dll", out var library))
            {
                return false;
            }
            return NativeLibrary.TryGetExport(library, "SwDeviceCreate", out _)
                   && NativeLibrary.TryGetExport(library, "SwDeviceClose", out _);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // A harmless function in a module that is never unloaded, handed to
    // SwDeviceCreate as its completion callback.
    private static nint ModuleResidentCallback()
    {
        // Load adds a reference to a module that is already loaded, and the returned pointer is an
        // export inside that module.
        var kernel32 = NativeLibrary.Load("kernel32.dll");
        return NativeLibrary.GetExport(kernel32, "SetLastError");
    }

    /// <summary>
    /// Returns an HRESULT, 0 on success; the optional property array is passed as zero with a count
    /// of 0.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "SwDeviceCreate", CharSet = CharSet.Unicode)]
    private static extern int SwDeviceCreate(string enumeratorName, string parentDeviceInstance,
        ref SwDeviceCreateInfo createInfo, uint propertyCount, nint properties, nint callback,
        nint context, out nint swDevice);

    [DllImport("cfgmgr32.dll", EntryPoint = "SwDeviceClose")]
    private static extern void SwDeviceClose(nint swDevice);

    /// <summary>
    /// The config-manager functions return CrSuccess on success and pass devnodes as plain uint
    /// handles.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Child")]
    private static extern uint CM_Get_Child(out uint child, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Sibling")]
    private static extern uint CM_Get_Sibling(out uint sibling, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_IDW(uint devInst, StringBuilder buffer, int length, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Status")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
    private static extern uint CM_Get_Parent(out uint parent, uint devInst, uint flags);

    /// <summary>
    /// Two overloads of one entry point. One passes a class GUID by reference to filter the set;
    /// the other passes zero for no class filter.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, nint parent, uint flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(nint classGuid, string? enumerator, nint parent, uint flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref SpDevinfoData data);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(nint set, ref SpDevinfoData data,
        StringBuilder id, int size, out int required);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(nint set, ref SpDevinfoData data,
        uint property, out uint regType, byte[] buffer, int size, out int required);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiRemoveDevice", SetLastError = true)]
    private static extern bool SetupDiRemoveDevice(nint set, ref SpDevinfoData data);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiCreateDeviceInfoList", SetLastError = true)]
    private static extern nint SetupDiCreateDeviceInfoList(nint classGuid, nint parent);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiOpenDeviceInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiOpenDeviceInfoW(nint set, string instanceId, nint parent,
        uint flags, ref SpDevinfoData data);

    /// <summary>
    /// Present and Problem describe the adapter; MonitorStarted and Monitor describe its first
    /// started child.
    /// </summary>
    private readonly record struct DeviceState(bool Present, uint Problem, bool MonitorStarted, string? Monitor);

    /// <summary>
    /// Laid out to match the native device-info record. cbSize must be set to Marshal.SizeOf before
    /// any call that fills it.
    /// </summary>
    private struct SpDevinfoData
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public nint Reserved;
    }

    /// <summary>
    /// Field order matches the native create-info record that SwDeviceCreate reads; cbSize tells it
    /// the size of this layout. The string pointers are unmanaged buffers owned by CreateInner.
    /// </summary>
    private struct SwDeviceCreateInfo
    {
        public uint cbSize;
        public nint pszInstanceId;
        public nint pszzHardwareIds;
        public nint pszzCompatibleIds;
        public nint pContainerId;
        public uint CapabilityFlags;
        public nint pszDeviceDescription;
        public nint pszDeviceLocation;
        public nint pSecurityDescriptor;
    }
}

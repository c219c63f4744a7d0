/*
 * Starts agent and app processes inside a chosen Windows session through CreateProcessAsUser, each
 * under a token obtained for that session. Both agent launchers follow one path: obtain a token,
 * build a base environment block, layer SCRY_AGENT_* overrides onto it with
 * EnvironmentBlock.Merge, create a kill-on-close job, start the process windowless on
 * winsta0\default, assign it to the job and return process and job in a LaunchResult, after which
 * the caller owns the job. LaunchUserAppInSession skips overrides and job and returns only the
 * process id. Nested finally blocks release native resources in reverse order of acquisition.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Scry.Host.Interop;

namespace Scry.Host;

/// <summary>
/// Bundle of the launched process and the kill-on-close job that contains it.
/// </summary>
public sealed record LaunchResult(System.Diagnostics.Process Process, SafeJobHandle Job);

/// <summary>
/// Spawns child processes in a given console session, either under the session
/// user's primary token or under a SYSTEM token bound to that session.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HelperLauncher
{
    /// <summary>
    /// Launches <paramref name="agentExePath"/> (argv: <c>--session N --pipe PIPE</c>)
    /// as the user that owns <paramref name="sessionId"/>. The user's profile is
    /// loaded when possible. The child is added to a <see cref="SafeJobHandle"/>
    /// created as a kill-on-close job, returned together with the process.
    ///
    /// <para>The boot secret, pipe name and session id are passed as
    /// <c>SCRY_AGENT_*</c> overrides layered onto the user's environment block.</para>
    /// </summary>
    public static LaunchResult LaunchAgentInSession(
        int sessionId,
        string pipeName,
        byte[] bootSecret,
        string agentExePath,
        ILogger logger)
    {
        // Session id is not validated here; a bad id surfaces as whatever Wts.QueryUserToken
        // throws.
        ArgumentNullException.ThrowIfNull(pipeName);
        ArgumentNullException.ThrowIfNull(bootSecret);
        ArgumentNullException.ThrowIfNull(agentExePath);
        ArgumentNullException.ThrowIfNull(logger);

        // Checked up front so a missing executable fails with a clear FileNotFoundException before
        // any token, profile or job is acquired.
        if (!File.Exists(agentExePath))
        {
            throw new FileNotFoundException($"Scry.HostAgent executable not found at {agentExePath}", agentExePath);
        }

        logger.LogInformation(
            "HelperLauncher: launching agent for sessionId={SessionId} pipe={Pipe} agent={Agent}",
            sessionId, pipeName, agentExePath);

        // The token of the user logged on to sessionId; it is disposed in the outermost finally
        // and is used only to derive the primary token below.
        var sessionToken = Wts.QueryUserToken(sessionId);
        try
        {
            // This duplicated primary token is the one handed to LoadUserProfile,
            // EnvironmentBlock.Create and CreateProcessAsUser; it is disposed before sessionToken.
            var primaryToken = Tokens.DuplicateTokenAsPrimary(sessionToken);
            try
            {
                // May return null; the profile request then carries an empty user name.
                var userName = Wts.TryQuerySessionUserName(sessionId);

                var profileInfo = new PROFILEINFO
                {
                    dwSize = (uint)Marshal.SizeOf<PROFILEINFO>(),
                    dwFlags = 0,
                    lpUserName = userName ?? string.Empty,
                };

                // Tracks whether UnloadUserProfile is owed, so the outer finally never unloads a
                // profile that was not loaded.
                var profileLoaded = false;
                try
                {
                    // A failed profile load is not fatal: it is logged and the launch goes on with
                    // the environment block built below.
                    if (Processes.LoadUserProfile(primaryToken.DangerousGetHandle(), ref profileInfo))
                    {
                        profileLoaded = true;
                    }
                    else
                    {
                        // Read right after the failing call so no later interop call can overwrite
                        // the last-error value.
                        var err = Marshal.GetLastWin32Error();
                        logger.LogWarning(
                            "HelperLauncher: LoadUserProfile(session {SessionId}, user '{User}') failed ({Err}); continuing without profile",
                            sessionId, userName ?? "(unknown)", err);
                    }

                    // With inherit false the block holds only the user's variables, not this
                    // service's own environment; it is freed in the finally after the merged copy.
                    var enumEnvironment = EnvironmentBlock.Create(primaryToken.DangerousGetHandle(), inherit: false);
                    IntPtr mergedBlock = IntPtr.Zero;
                    SafeJobHandle? job = null;
                    try
                    {
                        // The case-insensitive comparer makes keys that differ only in letter case
                        // count as one entry. Convert.ToHexString yields uppercase, so
                        // ToLowerInvariant turns bytes {0xAB, 0x01} into "ab01"; a 32-byte secret
                        // becomes 64 hex characters. The session id is formatted with the
                        // invariant culture so the agent always reads plain digits.
                        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["SCRY_AGENT_BOOT_SECRET"] = Convert.ToHexString(bootSecret).ToLowerInvariant(),
                            ["SCRY_AGENT_PIPE"] = pipeName,
                            ["SCRY_AGENT_SESSION_ID"] = sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        };
                        // The merged block is a separate allocation released with FreeMergedBlock,
                        // distinct from the base block's DestroyEnvironmentBlockPtr.
                        mergedBlock = EnvironmentBlock.Merge(enumEnvironment, overrides);

                        // Created before the process so that, once the process is assigned, any
                        // later failure disposes the job in the catch below and, per the
                        // kill-on-close contract, ends the child.
                        job = Processes.CreateKillOnCloseJob();

                        var si = new STARTUPINFO
                        {
                            cb = (uint)Marshal.SizeOf<STARTUPINFO>(),
                            // winsta0\default places the launched process on the user's
                            // interactive desktop.
                            lpDesktop = @"winsta0\default",
                        };

                        // Only the executable path is quoted; for C:\Scry\agent.exe, session 2 and
                        // pipe p this yields "C:\Scry\agent.exe" --session 2 --pipe p.
                        var cmdLine = $"\"{agentExePath}\" --session {sessionId} --pipe {pipeName}";
                        // C:\Scry\agent.exe gives C:\Scry; the current directory is used only when
                        // GetDirectoryName returns null, as for a root path.
                        var workingDir = Path.GetDirectoryName(agentExePath) ?? Environment.CurrentDirectory;

                        // CREATE_UNICODE_ENVIRONMENT tells CreateProcessAsUser to read the
                        // environment block as UTF-16 text; CREATE_NO_WINDOW keeps the console
                        // agent from opening a console window.
                        uint creationFlags = Processes.CREATE_NO_WINDOW
                            | Processes.CREATE_UNICODE_ENVIRONMENT;

                        if (!Processes.CreateProcessAsUser(
                                primaryToken.DangerousGetHandle(),
                                lpApplicationName: agentExePath,
                                lpCommandLine: cmdLine,
                                lpProcessAttributes: IntPtr.Zero,
                                lpThreadAttributes: IntPtr.Zero,
                                bInheritHandles: false,
                                dwCreationFlags: creationFlags,
                                lpEnvironment: mergedBlock,
                                lpCurrentDirectory: workingDir,
                                lpStartupInfo: ref si,
                                out var pi))
                        {
                            // The job is still open here; the exception passes through the catch
                            // below, which disposes it.
                            var err = Marshal.GetLastWin32Error();
                            throw new System.ComponentModel.Win32Exception(err,
                                $"CreateProcessAsUser failed for session {sessionId} (agent={agentExePath})");
                        }

                        try
                        {
                            // The returned Process is looked up by id rather than wrapping
                            // pi.hProcess, so the raw process and thread handles are closed in the
                            // finally whether this succeeds or throws.
                            Processes.AssignProcessToJob(job, pi.hProcess);
                            var process = System.Diagnostics.Process.GetProcessById((int)pi.dwProcessId);

                            logger.LogInformation(
                                "HelperLauncher: agent launched pid={Pid} sessionId={SessionId}",
                                pi.dwProcessId, sessionId);

                            // On success the catch does not run, so the job stays open and its
                            // ownership passes to the caller; the environment blocks are still
                            // freed by the finally.
                            return new LaunchResult(process, job);
                        }
                        finally
                        {
                            if (pi.hProcess != IntPtr.Zero) Wts.CloseHandle(pi.hProcess);
                            if (pi.hThread != IntPtr.Zero) Wts.CloseHandle(pi.hThread);
                        }
                    }
                    catch
                    {
                        // Null when failure came before CreateKillOnCloseJob returned.
                        job?.Dispose();
                        throw;
                    }
                    finally
                    {
                        if (mergedBlock != IntPtr.Zero) EnvironmentBlock.FreeMergedBlock(mergedBlock);
                        if (enumEnvironment != IntPtr.Zero) EnvironmentBlock.DestroyEnvironmentBlockPtr(enumEnvironment);
                    }
                }
                finally
                {
                    // Runs on success as well, so the profile is unloaded before the method
                    // returns; failures while unloading are swallowed so they cannot mask the
                    // launch result or an earlier exception.
                    if (profileLoaded && profileInfo.hProfile != IntPtr.Zero)
                    {
                        try { Processes.UnloadUserProfile(primaryToken.DangerousGetHandle(), profileInfo.hProfile); }
                        catch { /* best effort */ }
                    }
                }
            }
            finally
            {
                primaryToken.Dispose();
            }
        }
        finally
        {
            sessionToken.Dispose();
        }
    }

    /// <summary>
    /// Sibling of <see cref="LaunchAgentInSession"/> for the secure worker. Launches
    /// the agent under a SYSTEM primary token bound to <paramref name="sessionId"/>
    /// on <c>winsta0\default</c>, passing <c>--secure-desktop</c> on the command line
    /// and <c>SCRY_AGENT_MODE=secure-desktop</c> in the environment. The caller
    /// supplies the secret as <paramref name="launchSecret"/>.
    /// </summary>
    public static LaunchResult LaunchSecureWorkerInConsoleSession(
        int sessionId,
        string pipeName,
        byte[] launchSecret,
        string agentExePath,
        ILogger logger)
    {
        // Same checks as the user-token launcher; the secret comes from the caller rather than the
        // boot secret.
        ArgumentNullException.ThrowIfNull(pipeName);
        ArgumentNullException.ThrowIfNull(launchSecret);
        ArgumentNullException.ThrowIfNull(agentExePath);
        ArgumentNullException.ThrowIfNull(logger);

        if (!File.Exists(agentExePath))
        {
            throw new FileNotFoundException($"Scry.HostAgent executable not found at {agentExePath}", agentExePath);
        }

        logger.LogInformation(
            "HelperLauncher: launching secure SYSTEM worker for sessionId={SessionId} pipe={Pipe} agent={Agent}",
            sessionId, pipeName, agentExePath);

        // A SYSTEM primary token bound to sessionId replaces the query-and-duplicate pair of the
        // user path, so there is one token to dispose.
        var systemToken = Tokens.CreateSystemPrimaryTokenForSession(sessionId);
        try
        {
            // No profile load for the SYSTEM worker.
            IntPtr systemEnvBlock = IntPtr.Zero;
            // Only a Win32Exception is tolerated here; any other exception escapes and only the
            // token is disposed.
            try
            {
                systemEnvBlock = EnvironmentBlock.Create(systemToken.DangerousGetHandle(), inherit: false);
            }
            catch (System.ComponentModel.Win32Exception wex)
            {
                // Continue with an empty base environment so the agent still gets
                // the Scry overrides.
                logger.LogWarning(wex,
                    "HelperLauncher: CreateEnvironmentBlock failed for secure worker sessionId={SessionId}; launching with Scry env only",
                    sessionId);
            }

            IntPtr mergedBlock = IntPtr.Zero;
            SafeJobHandle? job = null;
            try
            {
                // Same overrides as the user agent plus SCRY_AGENT_MODE, which matches the
                // --secure-desktop flag on the command line.
                var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["SCRY_AGENT_BOOT_SECRET"] = Convert.ToHexString(launchSecret).ToLowerInvariant(),
                    ["SCRY_AGENT_PIPE"] = pipeName,
                    ["SCRY_AGENT_SESSION_ID"] = sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["SCRY_AGENT_MODE"] = "secure-desktop",
                };
                // systemEnvBlock is IntPtr.Zero here when the block could not be created, and
                // Merge then receives IntPtr.Zero as its base.
                mergedBlock = EnvironmentBlock.Merge(systemEnvBlock, overrides);

                job = Processes.CreateKillOnCloseJob();

                var si = new STARTUPINFO
                {
                    cb = (uint)Marshal.SizeOf<STARTUPINFO>(),
                    lpDesktop = @"winsta0\default",
                };

                // Example: "C:\Scry\agent.exe" --session 1 --pipe p --secure-desktop for session 1
                // and pipe p.
                var cmdLine = $"\"{agentExePath}\" --session {sessionId} --pipe {pipeName} --secure-desktop";
                var workingDir = Path.GetDirectoryName(agentExePath) ?? Environment.CurrentDirectory;

                uint creationFlags = Processes.CREATE_NO_WINDOW
                    | Processes.CREATE_UNICODE_ENVIRONMENT;

                if (!Processes.CreateProcessAsUser(
                        systemToken.DangerousGetHandle(),
                        lpApplicationName: agentExePath,
                        lpCommandLine: cmdLine,
                        lpProcessAttributes: IntPtr.Zero,
                        lpThreadAttributes: IntPtr.Zero,
                        bInheritHandles: false,
                        dwCreationFlags: creationFlags,
                        lpEnvironment: mergedBlock,
                        lpCurrentDirectory: workingDir,
                        lpStartupInfo: ref si,
                        out var pi))
                {
                    var err = Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(err,
                        $"CreateProcessAsUser failed for secure worker session {sessionId} (agent={agentExePath})");
                }

                try
                {
                    // As in the user path, a failure here or in GetProcessById disposes the job in
                    // the catch below after the raw handles are closed.
                    Processes.AssignProcessToJob(job, pi.hProcess);
                    var process = System.Diagnostics.Process.GetProcessById((int)pi.dwProcessId);

                    logger.LogInformation(
                        "HelperLauncher: secure SYSTEM worker launched pid={Pid} sessionId={SessionId}",
                        pi.dwProcessId, sessionId);

                    return new LaunchResult(process, job);
                }
                finally
                {
                    if (pi.hProcess != IntPtr.Zero) Wts.CloseHandle(pi.hProcess);
                    if (pi.hThread != IntPtr.Zero) Wts.CloseHandle(pi.hThread);
                }
            }
            catch
            {
                job?.Dispose();
                throw;
            }
            finally
            {
                if (mergedBlock != IntPtr.Zero) EnvironmentBlock.FreeMergedBlock(mergedBlock);
                // Skipped when the environment block was never created, so nothing is destroyed
                // twice or from a null pointer.
                if (systemEnvBlock != IntPtr.Zero) EnvironmentBlock.DestroyEnvironmentBlockPtr(systemEnvBlock);
            }
        }
        finally
        {
            systemToken.Dispose();
        }
    }

    /// <summary>
    /// Launches the user-facing <c>Scry.exe --background</c> in the target session
    /// under the user's primary token and the user's environment block.
    ///
    /// <para>The returned PID is detached — the process is neither tracked nor placed
    /// in a job here.</para>
    /// </summary>
    public static int LaunchUserAppInSession(
        int sessionId,
        string appExePath,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(appExePath);
        ArgumentNullException.ThrowIfNull(logger);

        if (!File.Exists(appExePath))
        {
            throw new FileNotFoundException($"Scry.exe not found at {appExePath}", appExePath);
        }

        // Same token path as LaunchAgentInSession, but without a profile load.
        var sessionToken = Wts.QueryUserToken(sessionId);
        try
        {
            var primaryToken = Tokens.DuplicateTokenAsPrimary(sessionToken);
            try
            {
                // Unlike the agent paths, a failure here is not caught: it propagates after both
                // tokens are disposed.
                var enumEnvironment = EnvironmentBlock.Create(primaryToken.DangerousGetHandle(), inherit: false);
                try
                {
                    var si = new STARTUPINFO
                    {
                        cb = (uint)Marshal.SizeOf<STARTUPINFO>(),
                        // Place the app on the user's interactive desktop.
                        lpDesktop = @"winsta0\default",
                    };

                    var cmdLine = "\"" + appExePath + "\" --background";
                    var workingDir = Path.GetDirectoryName(appExePath) ?? Environment.CurrentDirectory;

                    // CREATE_NO_WINDOW is left out, so the app may open windows; the user's block
                    // is passed unmerged, so no SCRY_AGENT_* variables are set.
                    uint creationFlags = Processes.CREATE_UNICODE_ENVIRONMENT;

                    if (!Processes.CreateProcessAsUser(
                            primaryToken.DangerousGetHandle(),
                            lpApplicationName: appExePath,
                            lpCommandLine: cmdLine,
                            lpProcessAttributes: IntPtr.Zero,
                            lpThreadAttributes: IntPtr.Zero,
                            bInheritHandles: false,
                            dwCreationFlags: creationFlags,
                            lpEnvironment: enumEnvironment,
                            lpCurrentDirectory: workingDir,
                            lpStartupInfo: ref si,
                            out var pi))
                    {
                        var err = Marshal.GetLastWin32Error();
                        throw new System.ComponentModel.Win32Exception(err,
                            $"CreateProcessAsUser failed for Scry.exe in session {sessionId}");
                    }

                    // Both handles are closed at once because nothing here waits on or tracks the
                    // process; only its id leaves the method.
                    if (pi.hProcess != IntPtr.Zero) Wts.CloseHandle(pi.hProcess);
                    if (pi.hThread != IntPtr.Zero) Wts.CloseHandle(pi.hThread);

                    logger.LogInformation(
                        "HelperLauncher: started Scry.exe --background pid={Pid} sessionId={SessionId}",
                        pi.dwProcessId, sessionId);

                    // The id may be reused by another process once this one exits, since no handle
                    // keeps it reserved.
                    return (int)pi.dwProcessId;
                }
                finally
                {
                    if (enumEnvironment != IntPtr.Zero) EnvironmentBlock.DestroyEnvironmentBlockPtr(enumEnvironment);
                }
            }
            finally
            {
                primaryToken.Dispose();
            }
        }
        finally
        {
            sessionToken.Dispose();
        }
    }
}

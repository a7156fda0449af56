/*
 * Provides async tool methods that inspect or change local Windows state (running processes, the
 * Explorer shell, browser caches and cookies, registry Run entries, the Recycle Bin, a pending
 * shutdown), each returning a JSON string with a success flag and a message. Most of them time
 * themselves with a Stopwatch and send the elapsed time, or any exception, to
 * SentryMonitoringService. Browser cleanup runs from GetBrowserCleanupTargets through
 * BuildCleanupPath into TryCleanDirectory and TryDeleteFile. Startup management reads every
 * StartupSources key under each of StartupViews in GetStartupEntries, classifies commands with
 * IsSystemStartupCommand, and removes values through DisableStartupEntry, which writes a backup
 * copy. ClearBrowserJunk, IdentifyStartupPrograms and DisableStartupPrograms rethrow after
 * reporting; the others turn exceptions into success=false JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using TroubleBuddy.Models.Common;
using TroubleBuddy.Core.Monitoring;

namespace TroubleBuddy.Core.Agents;

public static partial class TroubleshootingFunctions
{
    /// <summary>
    /// Scans for high-performance task consumption - identifies processes using excessive CPU/Memory.
    /// </summary>
    [Description("Scans for processes using high CPU or memory. Returns top 5 resource-intensive processes.")]
    public static async Task<string> ScanHighPerformanceTasks()
    {
        // The stopwatch is stopped before the branch below, so responseTimeMs in either result
        // covers only the PowerShell run and not the managed fallback.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // $_.CPU is accumulated processor seconds, not current load, so long-running processes
            // rank high. Processes whose CPU value is zero or unreadable are dropped before the
            // first ten are taken. With exactly one match, ConvertTo-Json emits a single object
            // rather than an array, and that shape is passed on unchanged.
            const string processUsageScript = @"
                $processes = Get-Process | Where-Object {$_.CPU -gt 0} | Sort-Object CPU -Descending | Select-Object -First 10 |
                    ForEach-Object {
                        @{
                            Pid = $_.Id
                            Name = $_.ProcessName
                            CpuSeconds = [math]::Round($_.CPU, 2)
                            MemoryMB = [math]::Round($_.WorkingSet64 / 1MB, 2)
                            Threads = $_.Threads.Count
                        }
                    }
                $processes | ConvertTo-Json -Compress
            ";

            // The script is wrapped in double quotes inside -Command. It must not contain a double
            // quote of its own, or the argument would end early.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"{processUsageScript}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            // Process.Start can return null when no new process was started; throwing here sends
            // that case to the catch below, so it yields success=false.
            using var process = Process.Start(psi);
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start PowerShell process");
            }

            // Standard output is read to the end before waiting for exit. Standard error is
            // redirected but not read.
            string output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            
            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("ScanHighPerformanceTasks", stopwatch.Elapsed);

            // A non-zero exit code, or empty output (nothing matched the filter), falls back to
            // the managed listing. Output that is not valid JSON throws in Deserialize and ends in
            // the catch instead.
            if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                // Deserializing to a JsonElement keeps PowerShell's field names (Pid, Name,
                // CpuSeconds, MemoryMB, Threads), so data is nested as JSON rather than as an
                // escaped string.
                var data = JsonSerializer.Deserialize<JsonElement>(output);
                return JsonSerializer.Serialize(new { success = true, data, responseTimeMs = stopwatch.ElapsedMilliseconds });
            }
            else
            {
                // Fallback: list memory-intensive processes, then release every process handle
                var processes = Process.GetProcesses();
                // Ranks by working set instead of CPU and keeps five. ToList runs the projection
                // before the handles are disposed, because Process properties must be read from
                // live objects.
                var topProcesses = processes
                    .OrderByDescending(p => p.WorkingSet64)
                    .Take(5)
                    .Select(p => new 
                    { 
                        pid = p.Id, 
                        name = p.ProcessName, 
                        memoryMB = Math.Round(p.WorkingSet64 / BytesPerMb, 2),
                        threads = p.Threads.Count
                    })
                    .ToList();
                // Every handle from GetProcesses is disposed, not just the five that were
                // selected.
                foreach (var p in processes) p.Dispose();

                // The fallback still reports success=true. The note tells the caller that the
                // ranking is by memory.
                return JsonSerializer.Serialize(new 
                { 
                    success = true, 
                    data = topProcesses,
                    note = "CPU metrics unavailable, showing memory-intensive processes",
                    responseTimeMs = stopwatch.ElapsedMilliseconds
                });
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("ScanHighPerformanceTasks", ex);
            // Failures are returned as JSON rather than rethrown, and this result has no
            // responseTimeMs.
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to scan processes: {ex.Message}" });
        }
    }

    /// <summary>
    /// Kills a process by Process ID.
    /// </summary>
    [Description("Ends/kills a process by its process ID (PID). Use with caution.")]
    public static async Task<string> EndProcess(int processId)
    {
        // The awaited delay runs before any work, so the returned task is never already complete.
        await Task.Delay(50).ConfigureAwait(false);
        try
        {
            // GetProcessById throws when no process has this id. The catch turns that into
            // success=false. The name is read before Kill because it cannot be read once the
            // process has exited.
            using var process = Process.GetProcessById(processId);
            var name = process.ProcessName;
            // Kill() ends only this process, not its children, and does not wait for exit. Success
            // means only that the kill request did not throw.
            process.Kill();
            return JsonSerializer.Serialize(new { success = true, message = $"Process {name} (PID: {processId}) terminated." });
        }
        catch (Exception ex)
        {
            SentryMonitoringService.CaptureExecutorError("EndProcess", ex);
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to terminate process: {ex.Message}" });
        }
    }

    /// <summary>
    /// Restarts the Windows Explorer (Shell) to fix UI glitches, frozen taskbar, or file explorer issues.
    /// </summary>
    [Description("Restarts Windows Explorer shell to fix UI issues like frozen taskbar, desktop not responding, or file explorer glitches.")]
    public static async Task<string> RestartExplorerShell()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Collects every process named explorer on the machine, which can include other
            // sessions. Any that cannot be killed are skipped by the inner catch.
            var explorers = Process.GetProcessesByName("explorer");
            
            if (explorers.Length == 0)
            {
                // Explorer is not running, start it
                Process.Start("explorer.exe")?.Dispose();
                // This early return has no processesKilled field, since nothing was ended.
                stopwatch.Stop();
                SentryMonitoringService.TrackPerformance("RestartExplorerShell", stopwatch.Elapsed);
                return JsonSerializer.Serialize(new 
                { 
                    success = true, 
                    message = "Explorer was not running. Started successfully.",
                    responseTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            // Kill all explorer processes
            int processCount = explorers.Length;
            // Each kill has its own try, so one failure does not stop the rest, and finally
            // disposes every handle either way.
            foreach (var exp in explorers)
            {
                try
                {
                    exp.Kill();
                    // The timeout result is ignored. processCount therefore counts processes
                    // found, not processes confirmed ended.
                    exp.WaitForExit(3000); // Wait up to 3 seconds
                }
                catch
                {
                    // Continue with next process
                }
                finally
                {
                    exp.Dispose();
                }
            }

            // Small pause to ensure clean shutdown
            await Task.Delay(500).ConfigureAwait(false);

            // Restart Explorer shell
            Process.Start("explorer.exe")?.Dispose();
            // Nothing checks that the new Explorer is alive. Success reflects only that the kills
            // and the Start call did not throw.
            await Task.Delay(1000).ConfigureAwait(false); // Wait for Explorer to initialize

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("RestartExplorerShell", stopwatch.Elapsed);
            
            return JsonSerializer.Serialize(new 
            { 
                success = true, 
                message = "Explorer shell restarted successfully. Taskbar, desktop, and File Explorer should now be responsive.",
                processesKilled = processCount,
                responseTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("RestartExplorerShell", ex);
            // Fallback: Always start explorer even if restart fails
            try
            {
                // Any exception from this retry is swallowed, so the caller still gets the
                // original failure message.
                Process.Start("explorer.exe");
            }
            catch { }
            
            return JsonSerializer.Serialize(new 
            { 
                success = false, 
                message = $"Failed to restart Explorer shell: {ex.Message}",
                responseTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
    }

    /// <summary>
    /// Cleans browser cache and optionally cookies.
    /// </summary>
    [Description("Clears browser cache for supported browsers and optionally removes cookies.")]
    public static async Task<string> ClearBrowserJunk(bool clearCookies = false)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The awaited delay means the method always yields before touching the file system.
            await Task.Delay(60).ConfigureAwait(false);

            // Only the Default profile of Chrome and Edge is covered. Other profiles under User
            // Data are untouched.
            var targets = GetBrowserCleanupTargets();
            var cleaned = new List<string>();
            var cookiesCleared = new List<string>();
            var errors = new List<string>();
            // Sums folder sizes measured before deletion; see TryCleanDirectory.
            long bytesFreed = 0;

            foreach (var target in targets)
            {
                // Clean cache paths
                foreach (var relativePath in target.CacheRelativePaths)
                {
                    var cleanupResult = TryCleanDirectory(BuildCleanupPath(target.BasePath, relativePath));
                    // A folder is listed as cleaned only if it had measurable bytes. An empty
                    // folder that was deleted and recreated, or a failed one (which returns 0), is
                    // not listed.
                    if (cleanupResult.BytesFreed > 0)
                    {
                        bytesFreed += cleanupResult.BytesFreed;
                        cleaned.Add($"{target.Name}: {relativePath}");
                    }

                    // Errors are gathered separately, so one locked folder does not stop the other
                    // paths or targets.
                    if (!string.IsNullOrEmpty(cleanupResult.Error))
                    {
                        errors.Add($"{target.Name} cache '{relativePath}': {cleanupResult.Error}");
                    }
                }

                // Optionally clean cookies
                if (clearCookies)
                {
                    // Cookie entries are single files, removed only when clearCookies is true. A
                    // file held open by a running browser usually fails to delete and is listed
                    // under errors.
                    foreach (var cookiePath in target.CookieRelativePaths)
                    {
                        var deleteResult = TryDeleteFile(BuildCleanupPath(target.BasePath, cookiePath));
                        if (deleteResult.Success)
                        {
                            cookiesCleared.Add($"{target.Name}: {cookiePath}");
                        }

                        if (!string.IsNullOrEmpty(deleteResult.Error))
                        {
                            errors.Add($"{target.Name} cookie '{cookiePath}': {deleteResult.Error}");
                        }
                    }
                }
            }

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("ClearBrowserJunk", stopwatch.Elapsed);

            // Converts the byte total using BytesPerMb and rounds to two decimals.
            var mbFreed = Math.Round(bytesFreed / BytesPerMb, 2);
            var messages = new List<string>();

            if (cleaned.Count > 0)
            {
                messages.Add($"Cleared cache for: {string.Join(", ", cleaned)}.");
            }

            if (cookiesCleared.Count > 0)
            {
                messages.Add($"Removed cookies for: {string.Join(", ", cookiesCleared)}.");
            }

            if (messages.Count == 0)
            {
                // This message can appear even when errors were recorded; the errors field still
                // carries them.
                messages.Add("No browser cache or cookies were found to clean.");
            }

            // Success means at least one cache folder or cookie file was removed. Empty lists
            // become null, which System.Text.Json writes as JSON null by default.
            return JsonSerializer.Serialize(new
            {
                success = cleaned.Count > 0 || cookiesCleared.Count > 0,
                mbFreed,
                cleanedTargets = cleaned.Count > 0 ? cleaned : null,
                cookiesCleared = cookiesCleared.Count > 0 ? cookiesCleared : null,
                errors = errors.Count > 0 ? errors : null,
                message = string.Join(" ", messages)
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("ClearBrowserJunk", ex);
            // Unlike the process tools, this rethrows after reporting, so the caller receives the
            // exception.
            throw;
        }
    }

    /// <summary>
    /// Relative paths are written with backslashes and split again by BuildCleanupPath. Cache
    /// entries are folders; cookie entries are files directly under Default.
    /// </summary>
    private static BrowserCacheTarget[] GetBrowserCleanupTargets()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        return new[]
        {
            new BrowserCacheTarget(
                "Chrome",
                Path.Combine(localAppData, "Google", "Chrome", "User Data"),
                new[]
                {
                    "Default\\Cache",
                    "Default\\Code Cache",
                    "Default\\GPUCache",
                    "Default\\Service Worker\\CacheStorage",
                    "Default\\Media Cache"
                },
                new[]
                {
                    "Default\\Cookies",
                    "Default\\Cookies-journal"
                }),
            new BrowserCacheTarget(
                "Edge",
                Path.Combine(localAppData, "Microsoft", "Edge", "User Data"),
                new[]
                {
                    "Default\\Cache",
                    "Default\\Code Cache",
                    "Default\\GPUCache",
                    "Default\\Service Worker\\CacheStorage",
                    "Default\\Service Worker\\ScriptCache",
                    "Default\\Media Cache"
                },
                new[]
                {
                    "Default\\Cookies",
                    "Default\\Cookies-journal"
                })
        };
    }

    /// <summary>
    /// A blank or missing path is not an error: (0, null) makes the caller neither count nor report
    /// it. The folder is measured, deleted recursively, then recreated empty so the path still
    /// exists. If the delete fails partway, the result is (0, message) even though some files may
    /// already be gone.
    /// </summary>
    private static (long BytesFreed, string? Error) TryCleanDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return (0, null);
        }

        try
        {
            var initialSize = GetDirectorySize(path);
            Directory.Delete(path, recursive: true);
            Directory.CreateDirectory(path);
            return (initialSize, null);
        }
        catch (Exception ex)
        {
            return (0, ex.Message);
        }
    }

    /// <summary>
    /// A file whose length cannot be read adds 0. If the enumeration itself throws, for example on
    /// an unreadable subfolder, the total is 0, so TryCleanDirectory still deletes but the caller
    /// does not list the folder.
    /// </summary>
    private static long GetDirectorySize(string path)
    {
        try
        {
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Sum(file =>
                {
                    try
                    {
                        return new FileInfo(file).Length;
                    }
                    catch
                    {
                        return 0L;
                    }
                });
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// (false, null) means the file was not there, which the caller ignores. The attributes are
    /// reset first because File.Delete refuses read-only files.
    /// </summary>
    private static (bool Success, string? Error) TryDeleteFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return (false, null);
        }

        try
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// BasePath is the profile root. Each relative path is joined to it with BuildCleanupPath.
    /// </summary>
    private sealed record BrowserCacheTarget(
        string Name,
        string BasePath,
        string[] CacheRelativePaths,
        string[] CookieRelativePaths);

    /// <summary>
    /// Splitting on both separators makes every segment its own Path.Combine argument. For example,
    /// "Default\\Service Worker\\CacheStorage" becomes basePath\Default\Service
    /// Worker\CacheStorage. A blank relative path resolves to basePath itself.
    /// </summary>
    private static string BuildCleanupPath(string basePath, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return basePath;
        }

        var segments = relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        return Path.Combine(new[] { basePath }.Concat(segments).ToArray());
    }

    /// <summary>
    /// Lists startup entries persisted in Registry Run keys.
    /// </summary>
    [Description("Identifies startup programs registered under the Run keys for the system.")]
    public static async Task<string> IdentifyStartupPrograms()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var entries = GetStartupEntries();
            // Entries flagged IsSystem are counted in totalEntries but left out of the returned
            // list.
            var nonSystemEntries = entries.Where(entry => !entry.IsSystem).ToList();

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("IdentifyStartupPrograms", stopwatch.Elapsed);

            // Success is false when every entry is a system entry, even though the scan itself
            // worked.
            return JsonSerializer.Serialize(new
            {
                success = nonSystemEntries.Count > 0,
                totalEntries = entries.Count,
                nonSystemEntries = nonSystemEntries.Select(entry => new
                {
                    entry.Name,
                    entry.Command,
                    entry.Location
                }),
                message = $"Found {nonSystemEntries.Count} non-critical startup entries."
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Passes the Performance category as an extra tag, unlike the browser and disable
            // methods.
            SentryMonitoringService.CaptureExecutorError("IdentifyStartupPrograms", ex, ProblemCategory.Performance.ToString());
            throw;
        }
    }

    /// <summary>
    /// Disables selected non-system startup programs by removing their registry entry.
    /// </summary>
    [Description("Disables specific non-critical startup programs by removing the Run entry and backing it up.")]
    public static async Task<string> DisableStartupPrograms(IEnumerable<string> entryNames)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // A null argument counts as empty. Names are trimmed and collected case-insensitively,
            // so "Foo" and " foo " become one request.
            var requested = (entryNames ?? Array.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // This early return sends no performance data.
            if (!requested.Any())
            {
                stopwatch.Stop();
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = "No startup program names provided."
                });
            }

            // Entries are read again at call time, so names are matched against the current
            // registry. One name can occur in several sources and views, and each non-system match
            // is handled separately.
            var entries = GetStartupEntries();
            var disabled = new List<string>();
            var systemSkipped = new List<string>();
            var errors = new List<string>();
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in entries)
            {
                if (!requested.Contains(entry.Name))
                {
                    continue;
                }

                // The name is marked matched before the system check, so skipped system entries
                // are not also reported as not found.
                matched.Add(entry.Name);

                // System-classified entries are never removed, even when requested by name.
                if (entry.IsSystem)
                {
                    systemSkipped.Add(entry.Name);
                    continue;
                }

                if (DisableStartupEntry(entry))
                {
                    disabled.Add(entry.Name);
                }
                else
                {
                    errors.Add($"Failed to disable {entry.Name} ({entry.Location}).");
                }
            }

            // Names that matched nothing are reported in their trimmed form.
            var notFoundNames = requested.Except(matched, StringComparer.OrdinalIgnoreCase).ToList();
            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("DisableStartupPrograms", stopwatch.Elapsed);

            var messages = new List<string>
            {
                $"Disabled {disabled.Count} entries."
            };

            if (systemSkipped.Count > 0)
            {
                messages.Add($"Skipped {systemSkipped.Count} system entries.");
            }

            if (notFoundNames.Count > 0)
            {
                messages.Add($"Could not find {notFoundNames.Count} requested entries.");
            }

            if (errors.Count > 0)
            {
                messages.Add("Errors occurred while disabling entries.");
            }

            // Success means at least one entry was disabled, even if others failed or were
            // skipped.
            return JsonSerializer.Serialize(new
            {
                success = disabled.Count > 0,
                disabled = disabled.Count > 0 ? disabled : null,
                systemSkipped = systemSkipped.Count > 0 ? systemSkipped : null,
                notFound = notFoundNames.Count > 0 ? notFoundNames : null,
                errors = errors.Count > 0 ? errors : null,
                message = string.Join(" ", messages)
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("DisableStartupPrograms", ex);
            throw;
        }
    }

    /// <summary>
    /// Hive, View and RegistryPath locate the key; Name is the value name; Location is the readable
    /// label built from the source label and the view.
    /// </summary>
    private sealed record StartupEntry(
        RegistryHive Hive,
        RegistryView View,
        string RegistryPath,
        string Name,
        string Command,
        string Location,
        bool IsSystem);

    /// <summary>
    /// Both registry views are read, 64-bit first, so an entry can be listed once per view it is
    /// visible in.
    /// </summary>
    private static readonly RegistryView[] StartupViews = { RegistryView.Registry64, RegistryView.Registry32 };

    /// <summary>
    /// Each source is read under both views, giving up to eight key reads. RunOnce entries are
    /// listed and disabled like Run entries.
    /// </summary>
    private static readonly (RegistryHive Hive, string Path, string Label)[] StartupSources =
    {
        (RegistryHive.LocalMachine, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "HKLM Run"),
        (RegistryHive.LocalMachine, "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", "HKLM RunOnce"),
        (RegistryHive.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "HKCU Run"),
        (RegistryHive.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", "HKCU RunOnce")
    };

    /// <summary>
    /// Lower-case fragments of startup commands that belong to Windows or its drivers.
    /// </summary>
    private static readonly string[] SystemStartupIndicators =
    {
        "\\windows\\",
        "%windir%",
        "%systemroot%",
        "securityhealth",
        "windows defender",
        "realtek",
        "igfx",
        "nvidia"
    };

    /// <summary>
    /// Each view and source pair has its own try, so a key that cannot be opened or read drops only
    /// that source. The order of results follows the two loops.
    /// </summary>
    private static IReadOnlyList<StartupEntry> GetStartupEntries()
    {
        var results = new List<StartupEntry>();

        foreach (var view in StartupViews)
        {
            foreach (var source in StartupSources)
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(source.Hive, view);
                    using var runKey = baseKey.OpenSubKey(source.Path);
                    if (runKey == null)
                    {
                        continue;
                    }

                    foreach (var valueName in runKey.GetValueNames())
                    {
                        // GetValue expands REG_EXPAND_SZ data, so a %windir% value arrives as a
                        // full path, and "\windows\" catches it. Non-string values become an empty
                        // command, which IsSystemStartupCommand classifies as system.
                        var command = runKey.GetValue(valueName) as string ?? string.Empty;
                        results.Add(new StartupEntry(
                            source.Hive,
                            view,
                            source.Path,
                            valueName,
                            command,
                            $"{source.Label} ({GetViewLabel(view)})",
                            IsSystemStartupCommand(command)));
                    }
                }
                catch
                {
                    // Skip inaccessible keys silently.
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Opens the key writable, checks that the value still exists, deletes it, then records a
    /// backup. Because the delete comes first, a false result from the backup step can follow a
    /// value that is already removed.
    /// </summary>
    private static bool DisableStartupEntry(StartupEntry entry)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(entry.Hive, entry.View);
            using var runKey = baseKey.OpenSubKey(entry.RegistryPath, writable: true);
            if (runKey == null)
            {
                return false;
            }

            if (runKey.GetValue(entry.Name) == null)
            {
                return false;
            }

            runKey.DeleteValue(entry.Name);

            // The backup key sits under the same hive and view as the entry, so an HKLM entry is
            // backed up in HKLM and needs the same write access.
            using var backupKey = baseKey.CreateSubKey("Software\\TroubleBuddy\\DisabledStartupEntries", true);
            if (backupKey == null)
            {
                return false;
            }

            // The name combines the entry name, its location and a UTC timestamp to the second.
            // Entries with the same name in different locations therefore do not overwrite each
            // other's backups.
            var backupName = $"{entry.Name} ({entry.Location}) {DateTime.UtcNow:yyyyMMddHHmmss}";
            // The backup stores the command as read, already expanded if it was REG_EXPAND_SZ, as
            // a plain string.
            backupKey.SetValue(backupName, entry.Command, RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A blank command counts as system, so it is never offered for disabling. Matching is a
    /// lowercase substring test. For example, "C:\Windows\System32\x.exe" becomes
    /// "c:\windows\system32\x.exe", which contains "\windows\", so it is system; "C:\Tools\app.exe"
    /// matches nothing, so it is not.
    /// </summary>
    private static bool IsSystemStartupCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return true;
        }

        var normalized = command.Trim().ToLowerInvariant();
        return SystemStartupIndicators.Any(indicator => normalized.Contains(indicator, StringComparison.Ordinal));
    }

    /// <summary>
    /// Any view other than Registry64 is labelled 32-bit; only these two views are used.
    /// </summary>
    private static string GetViewLabel(RegistryView view) => view == RegistryView.Registry64 ? "64-bit" : "32-bit";

    /// <summary>
    /// Empties the Recycle Bin on all drives.
    /// </summary>
    [Description("Empties the Recycle Bin on all file system drives.")]
    public static async Task<string> EmptyRecycleBin()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // For each file-system drive, the script measures $Recycle.Bin, deletes its contents,
            // measures again, and adds the non-negative difference. It prints the total in MB,
            // rounded to two places. Single quotes keep PowerShell from expanding $Recycle, and
            // SilentlyContinue skips items it cannot read or remove.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -Command \"& { $freed = 0; $drives = Get-PSDrive -PSProvider FileSystem; foreach ($drive in $drives) { $recycle = Join-Path $drive.Root '$Recycle.Bin'; if (Test-Path $recycle) { $before = (Get-ChildItem $recycle -Recurse -Force -ErrorAction SilentlyContinue | Measure-Object -Property Length -Sum).Sum; Get-ChildItem $recycle -Recurse -Force -ErrorAction SilentlyContinue | Remove-Item -Force -Recurse -ErrorAction SilentlyContinue; $after = (Get-ChildItem $recycle -Recurse -Force -ErrorAction SilentlyContinue | Measure-Object -Property Length -Sum).Sum; $freed += [math]::Max(([double]$before) - ([double]$after), 0) } } [math]::Round($freed / 1MB, 2) }\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(psi);
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start PowerShell process");
            }

            string output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            // Both streams are read fully before waiting. Any text on standard error, not only a
            // non-zero exit code, fails the call.
            string error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(error))
            {
                throw new InvalidOperationException($"PowerShell error: {error}");
            }

            // Output that does not parse as a number gives 0 MB freed instead of an error.
            var freedMB = double.TryParse(output.Trim(), out var mb) ? mb : 0;

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("EmptyRecycleBin", stopwatch.Elapsed, ProblemCategory.Storage.ToString());

            // The message uses the local date, while freedMB holds the parsed figure.
            return JsonSerializer.Serialize(new 
            { 
                success = true, 
                freedMB,
                message = $"Recycle Bin emptied on {DateTime.Now:yyyy-MM-dd}. Freed approximately {freedMB} MB."
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("EmptyRecycleBin", ex, ProblemCategory.Storage.ToString());
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to empty Recycle Bin: {ex.Message}" });
        }
    }

    /// <summary>
    /// Aborts any pending scheduled restart.
    /// </summary>
    [Description("Aborts any pending scheduled restart.")]
    public static async Task<string> AbortRestart()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "shutdown",
                Arguments = "/a",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            // shutdown /a only cancels a shutdown or restart already scheduled; it does not
            // prevent a later one.
            using var process = Process.Start(psi);
            if (process != null)
            {
                // A non-zero exit code (1116: no restart was pending) means nothing was aborted;
                // shutdown's own text, on standard error or else standard output, says why.
                string output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                string error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
                await process.WaitForExitAsync().ConfigureAwait(false);
                if (process.ExitCode != 0)
                {
                    // shutdown's own text becomes the exception message and ends up in the
                    // success=false message below.
                    throw new InvalidOperationException((string.IsNullOrWhiteSpace(error) ? output : error).Trim());
                }
            }

            return JsonSerializer.Serialize(new { success = true, message = "Scheduled restart aborted." });
        }
        catch (Exception ex)
        {
            // Failures are tagged with the Performance category and returned as JSON rather than
            // rethrown.
            SentryMonitoringService.CaptureExecutorError("AbortRestart", ex, ProblemCategory.Performance.ToString());
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to abort restart: {ex.Message}" });
        }
    }
}

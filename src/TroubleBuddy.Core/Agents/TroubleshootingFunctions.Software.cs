using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TroubleBuddy.Core.Monitoring;
using TroubleBuddy.Models.Workflows.Software;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Software tools: installed programs come from the registry's uninstall entries; installing,
/// uninstalling, searching and update checks go through winget, with names resolved by
/// <see cref="CommonSoftwareCatalog"/>.
/// </summary>
public static partial class TroubleshootingFunctions
{
    #region Software Functions

    /// <summary>
    /// winget's exit code when nothing matches (APPINSTALLER_CLI_ERROR_NO_APPLICATIONS_FOUND): a
    /// search or update check that finds nothing, not a failure.
    /// </summary>
    private const int WingetNoPackagesFound = unchecked((int)0x8A150014);

    private const string UninstallKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

    /// <summary>
    /// 64-bit programs, 32-bit programs (WOW6432Node) and per-user programs. HKCU\Software is
    /// not split by view, so it is read once.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View)[] UninstallSources =
    {
        (RegistryHive.LocalMachine, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry32),
        (RegistryHive.CurrentUser, RegistryView.Default)
    };

    [Description("List all programs installed on this computer, with version and publisher")]
    public static async Task<string> ListInstalledSoftware()
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var programs = ReadInstalledPrograms()
                .OrderBy(program => program.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("ListInstalledSoftware", stopwatch.Elapsed, "Software");

            return JsonSerializer.Serialize(new
            {
                success = true,
                count = programs.Count,
                programs,
                message = programs.Count > 0
                    ? $"Found {programs.Count} installed program(s)."
                    : "No installed programs found."
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("ListInstalledSoftware", ex, "Software");

            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to list installed software: {ex.Message}"
            });
        }
    }

    [Description("Search the installed programs by name or publisher")]
    public static async Task<string> SearchInstalledSoftware(
        [Description("Part of the program's name or publisher to look for, e.g. 'Adobe' or 'Chrome'")] string searchTerm)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // string.Contains with an empty term matches everything, so a blank term is refused
            // rather than answered with the whole list.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = "Please provide a search term (part of a program's name or publisher)."
                });
            }

            var matches = ReadInstalledPrograms()
                .Where(program => program.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                                  program.Publisher.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                .OrderBy(program => program.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("SearchInstalledSoftware", stopwatch.Elapsed, "Software");

            return JsonSerializer.Serialize(new
            {
                success = true,
                searchTerm,
                count = matches.Count,
                programs = matches,
                message = matches.Count > 0
                    ? $"Found {matches.Count} installed program(s) matching '{searchTerm}'."
                    : $"No installed programs match '{searchTerm}'."
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("SearchInstalledSoftware", ex, "Software");

            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to search installed software: {ex.Message}"
            });
        }
    }

    [Description("Uninstall an installed program with winget")]
    public static async Task<string> UninstallSoftware(
        [Description("The name of the installed program to uninstall, e.g. 'Chrome' or 'VLC media player'")] string softwareName)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var program = await GetInstalledProgramByNameAsync(softwareName).ConfigureAwait(false);
            if (program is null)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = $"Software '{softwareName}' not found in installed programs."
                });
            }

            // A catalog name ("Chrome", or the installed "Google Chrome") gives the exact WinGet id;
            // any other program is uninstalled by the DisplayName winget also lists it under.
            var target = CommonSoftwareCatalog.TryResolve(softwareName, out var wingetId, out _) ||
                         CommonSoftwareCatalog.TryResolve(program.Name, out wingetId, out _)
                ? new[] { "--id", wingetId }
                : new[] { "--name", program.Name };
            var (exitCode, output, error) = await RunWingetAsync(
                ["uninstall", .. target, "--exact", "--silent", "--accept-source-agreements"]).ConfigureAwait(false);

            var wingetMessage = LastWingetLine(output, error);
            var result = new SoftwareInstallationResult(
                Success: exitCode == 0,
                Message: wingetMessage,
                ExitCode: exitCode);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("UninstallSoftware", stopwatch.Elapsed, "Software");

            return JsonSerializer.Serialize(new
            {
                success = result.Success,
                message = result.Success
                    ? $"Uninstalled '{program.Name}'."
                    : $"winget could not uninstall '{program.Name}' (exit code 0x{exitCode:X8}): {wingetMessage}",
                result
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("UninstallSoftware", ex, "Software");

            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to uninstall '{softwareName}': {ex.Message}"
            });
        }
    }

    [Description("Check which installed programs have updates available through winget")]
    public static async Task<string> CheckSoftwareUpdates()
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var (exitCode, output, error) = await RunWingetAsync(
                "upgrade", "--accept-source-agreements").ConfigureAwait(false);
            var rows = ParseWingetTable(output);

            // Without a table, only "nothing found" is an answer; any other exit code is a failure.
            if (rows.Count == 0 && exitCode != 0 && exitCode != WingetNoPackagesFound)
            {
                throw new InvalidOperationException(
                    $"winget exited with code 0x{exitCode:X8}: {LastWingetLine(output, error)}");
            }

            var updates = rows
                .Select(row => new SoftwareUpdateInfo(
                    PackageId: row["Id"],
                    Version: row["Available"],
                    Publisher: row["Id"].Split('.')[0],
                    Severity: GetUpdateSeverity(row["Version"], row["Available"])))
                .ToList();
            var updateCheck = new SoftwareUpdateCheckResult(updates);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("CheckSoftwareUpdates", stopwatch.Elapsed, "Software");

            return JsonSerializer.Serialize(new
            {
                success = true,
                updateCount = updates.Count,
                updateCheck,
                message = updates.Count > 0
                    ? $"{updates.Count} program(s) have updates available."
                    : "All programs winget knows of are up to date."
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("CheckSoftwareUpdates", ex, "Software");

            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to check for software updates: {ex.Message}"
            });
        }
    }

    [Description("List the software that can be installed by name, optionally for one category")]
    public static async Task<string> ListAvailableSoftware(
        [Description("A category such as 'Browsers', 'Media', 'Communication', 'Development', 'Utilities' (optional - leave empty for all)")] string? category = null)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            List<SoftwarePackageInfo> packages;

            if (!string.IsNullOrWhiteSpace(category))
            {
                packages = CommonSoftwareCatalog.GetByCategory(category)
                    .Select(entry => new SoftwarePackageInfo(
                        entry.WingetId, entry.DisplayName, string.Empty, CommonSoftwareCatalog.Packages[entry.Name].Category))
                    .ToList();

                // GetByCategory yields nothing for a category it does not know.
                if (packages.Count == 0)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = $"Unknown software category '{category}'.",
                        availableCategories = CommonSoftwareCatalog.GetCategories()
                    });
                }
            }
            else
            {
                packages = CommonSoftwareCatalog.GetCatalogSummary()
                    .SelectMany(group => group.Software.Select(entry =>
                        new SoftwarePackageInfo(entry.WingetId, entry.DisplayName, string.Empty, group.Category)))
                    .ToList();
            }

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("ListAvailableSoftware", stopwatch.Elapsed, "Software");

            return JsonSerializer.Serialize(new
            {
                success = true,
                category,
                count = packages.Count,
                packages,
                message = string.IsNullOrWhiteSpace(category)
                    ? $"{packages.Count} packages can be installed by name."
                    : $"{packages.Count} packages in '{category}' can be installed by name."
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("ListAvailableSoftware", ex, "Software");

            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to list available software: {ex.Message}"
            });
        }
    }

    [Description("Search for software that can be installed, in the built-in catalog and with winget")]
    public static async Task<string> SearchInstallableSoftware(
        [Description("The name or part of the name of the software to look for, e.g. 'google' or 'pdf'")] string searchTerm)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = "Please provide a search term (a name or part of one)."
                });
            }

            var catalogPackages = CommonSoftwareCatalog.Search(searchTerm)
                .Select(entry => new SoftwarePackageInfo(entry.WingetId, entry.DisplayName, string.Empty, entry.Category))
                .ToList();

            List<WingetSearchResult> wingetPackages = new();
            string? note = null;

            try
            {
                // --query keeps a term that starts with '-' from being read as an option.
                var (exitCode, output, error) = await RunWingetAsync(
                    "search", "--query", searchTerm, "--accept-source-agreements").ConfigureAwait(false);
                var rows = ParseWingetTable(output);

                // Only what the catalog lacks is added.
                wingetPackages = rows
                    .Where(row => !catalogPackages.Any(package => package.WingetId.Equals(row["Id"], StringComparison.OrdinalIgnoreCase)))
                    .Select(row => new WingetSearchResult(row["Id"], row["Name"], row["Version"], row.GetValueOrDefault("Source")))
                    .ToList();

                if (rows.Count == 0 && exitCode != 0 && exitCode != WingetNoPackagesFound)
                {
                    note = $"winget search failed (exit code 0x{exitCode:X8}): {LastWingetLine(output, error)}";
                }
            }
            catch (Win32Exception ex)
            {
                // winget is not installed (or cannot be started); the catalog still answers.
                note = $"winget could not be run ({ex.Message}); only the built-in catalog was searched.";
            }

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("SearchInstallableSoftware", stopwatch.Elapsed, "Software");

            var total = catalogPackages.Count + wingetPackages.Count;
            return JsonSerializer.Serialize(new
            {
                success = true,
                searchTerm,
                catalogPackages,
                wingetPackages,
                note,
                message = total > 0
                    ? $"Found {total} installable package(s) matching '{searchTerm}'."
                    : $"No installable software matches '{searchTerm}'."
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("SearchInstallableSoftware", ex, "Software");

            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to search for installable software: {ex.Message}"
            });
        }
    }

    [Description("Install a program from the built-in software catalog with winget")]
    public static async Task<string> InstallSoftware(
        [Description("The name of the software to install, e.g. 'Chrome', 'VLC' or '7-Zip'")] string softwareName,
        [Description("Install without showing the installer's windows (default true)")] bool silent = true)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            if (!CommonSoftwareCatalog.TryResolve(softwareName, out var wingetId, out var displayName))
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = $"'{softwareName}' is not in the software catalog. Use SearchInstallableSoftware to find the right name."
                });
            }

            var arguments = new List<string>
            {
                "install", "--id", wingetId, "--exact", "--accept-package-agreements", "--accept-source-agreements"
            };
            if (silent)
            {
                arguments.Add("--silent");
            }

            var (exitCode, output, error) = await RunWingetAsync([.. arguments]).ConfigureAwait(false);

            // winget names the version it installs as "Found <name> [<id>] Version <version>".
            var versionMatch = Regex.Match(output, $@"\[{Regex.Escape(wingetId)}\] Version (\S+)");
            var wingetMessage = LastWingetLine(output, error);
            var result = new SoftwareInstallationResult(
                Success: exitCode == 0,
                Message: wingetMessage,
                InstalledVersion: exitCode == 0 && versionMatch.Success ? versionMatch.Groups[1].Value : null,
                ExitCode: exitCode);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("InstallSoftware", stopwatch.Elapsed, "Software");

            return JsonSerializer.Serialize(new
            {
                success = result.Success,
                message = result.Success
                    ? $"Installed {displayName}{(result.InstalledVersion is null ? "" : $" {result.InstalledVersion}")}."
                    : $"winget could not install {displayName} (exit code 0x{exitCode:X8}): {wingetMessage}",
                result
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("InstallSoftware", ex, "Software");

            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to install '{softwareName}': {ex.Message}"
            });
        }
    }

    /// <summary>
    /// The installed program named <paramref name="name"/> exactly, else the first whose name
    /// contains it (both case-insensitive); null when none does.
    /// </summary>
    private static async Task<InstalledProgram?> GetInstalledProgramByNameAsync(string name)
    {
        // Every name contains the empty string, so a blank name would pick an arbitrary program.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var programs = ReadInstalledPrograms();

        return programs.FirstOrDefault(program => program.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? programs.FirstOrDefault(program => program.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the uninstall entries Apps &amp; Features lists: entries without a DisplayName or
    /// marked SystemComponent=1 are left out, and a name seen twice (e.g. in both views) is kept
    /// once.
    /// </summary>
    private static List<InstalledProgram> ReadInstalledPrograms()
    {
        var programs = new List<InstalledProgram>();

        foreach (var source in UninstallSources)
        {
            // A key that cannot be opened or read is skipped, so one denied hive or entry does not
            // hide the others.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(source.Hive, source.View);
                using var uninstallKey = baseKey.OpenSubKey(UninstallKeyPath);
                if (uninstallKey == null)
                {
                    continue;
                }

                foreach (var entryName in uninstallKey.GetSubKeyNames())
                {
                    try
                    {
                        using var entry = uninstallKey.OpenSubKey(entryName);
                        var displayName = entry?.GetValue("DisplayName") as string;
                        if (entry == null || string.IsNullOrWhiteSpace(displayName) ||
                            entry.GetValue("SystemComponent") is int systemComponent && systemComponent == 1)
                        {
                            continue;
                        }

                        programs.Add(new InstalledProgram
                        {
                            Name = displayName.Trim(),
                            Version = entry.GetValue("DisplayVersion") as string ?? string.Empty,
                            Publisher = entry.GetValue("Publisher") as string ?? string.Empty,
                            InstallLocation = entry.GetValue("InstallLocation") as string ?? string.Empty,
                            UninstallString = entry.GetValue("UninstallString") as string ?? string.Empty
                        });
                    }
                    catch
                    {
                        // Skip an entry that cannot be read.
                    }
                }
            }
            catch
            {
                // Skip inaccessible keys silently.
            }
        }

        return programs.DistinctBy(program => program.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Runs winget through RunCapturedProcessAsync (TroubleshootingFunctions.Storage.cs): each
    /// argument is passed on as one argument, whatever spaces or quotes it holds. winget writes
    /// UTF-8, which the console code page would garble. Throws Win32Exception when winget is
    /// missing.
    /// </summary>
    private static Task<(int ExitCode, string Output, string Error)> RunWingetAsync(params string[] arguments) =>
        RunCapturedProcessAsync("winget", arguments, outputEncoding: Encoding.UTF8);

    /// <summary>
    /// winget's output as the lines left on screen: it writes spinner and progress frames ended by
    /// '\r' even when redirected, so only the text after a line's last '\r' is kept.
    /// </summary>
    private static List<string> ReadWingetLines(string output) =>
        output.Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Select(line => line[(line.LastIndexOf('\r') + 1)..].TrimEnd())
            .ToList();

    /// <summary>
    /// The last line winget printed (its outcome, e.g. "Successfully installed"), stderr counted
    /// after stdout.
    /// </summary>
    private static string LastWingetLine(string output, string error) =>
        ReadWingetLines(output).Concat(ReadWingetLines(error)).LastOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim()
            ?? "winget printed nothing.";

    /// <summary>
    /// Reads the first table winget prints (a header above a line of dashes) into rows keyed by
    /// the header's words (Name, Id, Version, Available, Match, Source), each cell cut at the
    /// header's column positions. Column names are winget's English ones.
    /// </summary>
    private static List<Dictionary<string, string>> ParseWingetTable(string output)
    {
        var rows = new List<Dictionary<string, string>>();
        var lines = ReadWingetLines(output);

        var separator = lines.FindIndex(line => line.Length > 0 && line.All(c => c == '-'));
        if (separator < 1)
        {
            return rows;
        }

        var columns = Regex.Matches(lines[separator - 1], @"\S+");
        if (columns.Count == 0)
        {
            return rows;
        }

        foreach (var line in lines.Skip(separator + 1))
        {
            // A row reaches the last column and has a space before each column start; the summary
            // after the table ("2 upgrades available.") does not, and ends it.
            if (line.Length <= columns[^1].Index ||
                columns.Skip(1).Any(column => line[column.Index - 1] != ' '))
            {
                break;
            }

            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < columns.Count; i++)
            {
                var start = columns[i].Index;
                var end = i + 1 < columns.Count ? columns[i + 1].Index : line.Length;
                row[columns[i].Value] = line[start..end].Trim();
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// "major", "minor" or "patch" by the first dot-separated part that differs between the
    /// installed and the available version. winget marks an estimated installed version "&lt; x".
    /// </summary>
    private static string GetUpdateSeverity(string installedVersion, string availableVersion)
    {
        var installed = installedVersion.TrimStart('<', '>', ' ').Split('.');
        var available = availableVersion.Split('.');

        var firstChange = Enumerable.Range(0, Math.Max(installed.Length, available.Length))
            .FirstOrDefault(i => i >= installed.Length || i >= available.Length || installed[i] != available[i], -1);

        return firstChange switch
        {
            0 => "major",
            1 => "minor",
            _ => "patch"
        };
    }

    #endregion
}

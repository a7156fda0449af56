using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TroubleBuddy.Core.Monitoring;
using TroubleBuddy.Models.Workflows.Performance;
using TroubleBuddy.Models.Workflows.Storage;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Storage tools: free-space analysis, Disk Cleanup, defragmentation and an online disk check, each
/// for one drive.
/// </summary>
public static partial class TroubleshootingFunctions
{
    /// <summary>
    /// Below this share of free space AnalyzeDiskSpace reports the drive as nearly full: files
    /// fragment faster as room runs out, and Windows' defragmenter has long asked for about this
    /// much free space to work fully.
    /// </summary>
    private const double LowFreeSpacePercentThreshold = 15;

    /// <summary>
    /// Below this many GB free AnalyzeDiskSpace reports the drive as low whatever its size:
    /// Windows updates download and unpack several GB, and the page file and temporary files need
    /// room too.
    /// </summary>
    private const double LowFreeSpaceGbThreshold = 10;

    private const double BytesPerGb = 1024.0 * 1024.0 * 1024.0;
    private const double BytesPerMb = 1024.0 * 1024.0;

    /// <summary>
    /// Reads total, used and free space of one drive and lists what needs attention. A drive that
    /// does not exist or is not ready gives success = false.
    /// </summary>
    [Description("Analyzes disk space on a drive: used percentage, free space in GB, and findings such as low free space.")]
    public static async Task<string> AnalyzeDiskSpace(
        [Description("Drive letter to analyze, e.g. \"C\" (default C)")] string driveLetter = "C")
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var drive = await GetReadyDriveAsync(driveLetter).ConfigureAwait(false);
            if (drive is null)
            {
                stopwatch.Stop();
                return DriveNotReadyResult(driveLetter);
            }

            long totalBytes = drive.TotalSize;
            long usedBytes = totalBytes - drive.TotalFreeSpace;
            // Free space is what the current user can still write: it honours disk quotas on
            // Windows and leaves out blocks reserved for root elsewhere. The used percentage is
            // taken against used plus that free space, as df does, so the two add up to 100%.
            long freeBytes = drive.AvailableFreeSpace;
            double usedPercentage = Math.Round(usedBytes * 100.0 / (usedBytes + freeBytes), 1);
            double freePercentage = Math.Round(100 - usedPercentage, 1);
            // GB here are 1024^3 bytes, the unit File Explorer labels GB.
            double freeSpaceGb = Math.Round(freeBytes / BytesPerGb, 2);
            double totalSpaceGb = Math.Round(totalBytes / BytesPerGb, 2);

            var findings = new List<string>();
            if (freePercentage < LowFreeSpacePercentThreshold)
            {
                findings.Add($"Only {freePercentage}% of the drive is free (below {LowFreeSpacePercentThreshold}%); the drive is nearly full.");
            }

            if (freeSpaceGb < LowFreeSpaceGbThreshold)
            {
                findings.Add($"Only {freeSpaceGb} GB is free (below {LowFreeSpaceGbThreshold} GB); Windows updates and apps may not have room to install.");
            }

            var analysis = new DiskAnalysisResult(drive.Name, usedPercentage, freeSpaceGb, findings);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("AnalyzeDiskSpace", stopwatch.Elapsed, "Storage");

            var summary = $"Drive {drive.Name} is {usedPercentage}% used with {freeSpaceGb} GB free of {totalSpaceGb} GB.";
            return JsonSerializer.Serialize(new
            {
                success = true,
                message = findings.Count == 0
                    ? $"{summary} Free space is sufficient."
                    : $"{summary} Needs attention: {string.Join(" ", findings)}",
                totalSpaceGb,
                result = analysis
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("AnalyzeDiskSpace", ex, "Storage");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to analyze disk space: {ex.Message}" });
        }
    }

    /// <summary>
    /// Runs Windows Disk Cleanup on one drive without its selection dialog and reports how much
    /// free space it gained.
    /// </summary>
    [Description("Runs Windows Disk Cleanup on a drive, removing temporary files, caches and other files Windows marks as safe to delete, and reports the space freed.")]
    public static async Task<string> CleanDiskSpace(
        [Description("Drive letter to clean, e.g. \"C\" (default C)")] string driveLetter = "C")
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var drive = await GetReadyDriveAsync(driveLetter).ConfigureAwait(false);
            if (drive is null)
            {
                stopwatch.Stop();
                return DriveNotReadyResult(driveLetter);
            }

            // "C:\" becomes "C:", the form cleanmgr takes.
            var volume = drive.Name.TrimEnd('\\');
            // DriveInfo asks the file system again on every read, so the same object gives the
            // before and after figures.
            long freeBefore = drive.TotalFreeSpace;

            // /VERYLOWDISK cleans every category with its default settings and no selection
            // dialog. cleanmgr prints nothing, so only the exit code is checked.
            var cleanup = await RunCapturedProcessAsync("cleanmgr.exe", new[] { "/d", volume, "/VERYLOWDISK" }).ConfigureAwait(false);
            if (cleanup.ExitCode != 0)
            {
                throw new InvalidOperationException($"Disk Cleanup exited with code {cleanup.ExitCode}. {cleanup.Error.Trim()}");
            }

            // Other programs write to the drive meanwhile, so the difference is clamped at zero
            // rather than reported as negative.
            long freeAfter = drive.TotalFreeSpace;
            double spaceFreedMb = Math.Round(Math.Max(freeAfter - freeBefore, 0) / BytesPerMb, 2);
            var cleanResult = new DiskCleanResult(
                true,
                $"Disk Cleanup finished on {volume}. Free space grew by {spaceFreedMb} MB.",
                spaceFreedMb);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("CleanDiskSpace", stopwatch.Elapsed, "Storage");

            return JsonSerializer.Serialize(new { success = true, message = cleanResult.Message, result = cleanResult });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("CleanDiskSpace", ex, "Storage");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to run Disk Cleanup: {ex.Message}" });
        }
    }

    /// <summary>
    /// Optimizes one drive with defrag /O and compares the fragmented space Windows reports
    /// before and after.
    /// </summary>
    [Description("Optimizes a drive: defragments a hard disk or retrims an SSD, and reports fragmentation before and after. Needs administrator rights and can take a long time on a hard disk.")]
    public static async Task<string> DefragmentDisk(
        [Description("Drive letter to optimize, e.g. \"C\" (default C)")] string driveLetter = "C")
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var drive = await GetReadyDriveAsync(driveLetter).ConfigureAwait(false);
            if (drive is null)
            {
                stopwatch.Stop();
                return DriveNotReadyResult(driveLetter);
            }

            var volume = drive.Name.TrimEnd('\\');

            // Windows analyzes hard disks only: on an SSD /A fails and there is no figure, but /O
            // still retrims it, so a failed analysis does not stop the optimization.
            var analysis = await RunCapturedProcessAsync("defrag", new[] { volume, "/A", "/V" }).ConfigureAwait(false);
            double? fragmentationBefore = analysis.ExitCode == 0 ? ReadFragmentedSpacePercent(analysis.Output) : null;

            // /O picks the right operation for the media: defragmentation for a hard disk, retrim
            // for an SSD. defrag writes its errors to standard output.
            var optimization = await RunCapturedProcessAsync("defrag", new[] { volume, "/O", "/V" }).ConfigureAwait(false);
            if (optimization.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"defrag exited with code {optimization.ExitCode}: {LastLine($"{optimization.Output}\n{optimization.Error}")}");
            }

            double? fragmentationAfter = null;
            if (fragmentationBefore is not null)
            {
                analysis = await RunCapturedProcessAsync("defrag", new[] { volume, "/A", "/V" }).ConfigureAwait(false);
                fragmentationAfter = analysis.ExitCode == 0 ? ReadFragmentedSpacePercent(analysis.Output) : null;
            }

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("DefragmentDisk", stopwatch.Elapsed, "Storage");

            // Without both figures there is nothing to compare, so no DefragResult is made up. The
            // last line of the failed analysis says why (on an SSD, that the hardware does not
            // support it).
            if (fragmentationBefore is not double before || fragmentationAfter is not double after)
            {
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    message = $"Optimized {volume}, but Windows gave no fragmentation figure {(fragmentationBefore is null ? "before" : "after")} optimizing, so there is no before/after comparison (Windows analyzes hard disks only; an SSD is retrimmed instead). defrag: {LastLine(analysis.Output)}",
                    result = (DefragResult?)null
                });
            }

            var defragResult = new DefragResult(
                true,
                before,
                after,
                $"Optimized {volume}. Fragmented space went from {before}% to {after}%.");

            return JsonSerializer.Serialize(new { success = true, message = defragResult.Message, result = defragResult });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("DefragmentDisk", ex, "Storage");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to optimize the drive: {ex.Message}" });
        }
    }

    /// <summary>
    /// Scans one volume for file system errors online (the equivalent of chkdsk /scan), so no
    /// restart is needed, and lists what the scan found.
    /// </summary>
    [Description("Checks a drive for file system errors with an online scan that needs no restart, and lists the issues found. Needs administrator rights.")]
    public static async Task<string> CheckDisk(
        [Description("Drive letter to check, e.g. \"C\" (default C)")] string driveLetter = "C")
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var drive = await GetReadyDriveAsync(driveLetter).ConfigureAwait(false);
            if (drive is null)
            {
                stopwatch.Stop();
                return DriveNotReadyResult(driveLetter);
            }

            var volume = drive.Name.TrimEnd('\\');

            // Repair-Volume -Scan answers with a status name (NoErrorsFound, SpotFixNeeded, ...)
            // that does not change with the Windows language, unlike chkdsk's text. It is turned
            // into a string because ConvertTo-Json would write the enum as a number. Progress is
            // silenced so the scan's progress bar cannot reach standard error.
            const string script = @"
                $ErrorActionPreference = 'Stop'
                $ProgressPreference = 'SilentlyContinue'
                $status = Repair-Volume -DriveLetter $env:TB_DRIVE_LETTER -Scan
                @{ Status = [string]$status } | ConvertTo-Json -Compress
            ";

            var output = await RunPowerShellScriptAsync(
                script,
                new Dictionary<string, string> { ["TB_DRIVE_LETTER"] = volume.Substring(0, 1) }).ConfigureAwait(false);

            using var document = JsonDocument.Parse(output);
            var status = document.RootElement.GetProperty("Status").GetString();
            if (string.IsNullOrWhiteSpace(status))
            {
                throw new InvalidOperationException("Repair-Volume returned no scan result.");
            }

            // An unfamiliar status is listed as it came rather than taken for a clean disk.
            var issues = new List<string>();
            switch (status)
            {
                case "NoErrorsFound":
                    break;
                case "SpotFixNeeded":
                    issues.Add($"The scan found file system corruption on {volume} and logged it. A spot fix (chkdsk {volume} /spotfix) repairs it while taking the drive offline briefly; for the system drive it runs at the next restart.");
                    break;
                case "FullRepairNeeded":
                    issues.Add($"The scan found file system corruption on {volume} that needs a full offline repair (chkdsk {volume} /f); for the system drive that runs at the next restart.");
                    break;
                case "ScanNeeded":
                    issues.Add($"Windows reports that {volume} still needs a scan (ScanNeeded); running the check again, or chkdsk {volume} /scan, may settle it.");
                    break;
                default:
                    issues.Add($"The scan of {volume} reported: {status}.");
                    break;
            }

            var checkResult = new DiskCheckResult(
                issues.Count > 0,
                issues,
                issues.Count == 0
                    ? $"The online scan of {volume} found no file system errors."
                    : $"The online scan of {volume} found problems ({status}).");

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("CheckDisk", stopwatch.Elapsed, "Storage");

            return JsonSerializer.Serialize(new { success = true, message = checkResult.Message, result = checkResult });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("CheckDisk", ex, "Storage");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to check the disk: {ex.Message}" });
        }
    }

    /// <summary>
    /// Takes "C", "C:" or "C:\" on Windows and a mount point such as "/" elsewhere. Gives null
    /// when no such drive exists or it is not ready (an empty card reader, a disconnected network
    /// drive); a name DriveInfo cannot read at all throws ArgumentException. The check can block
    /// for seconds on a sleeping or network drive, so it runs off the caller's thread.
    /// </summary>
    private static Task<DriveInfo?> GetReadyDriveAsync(string driveLetter) =>
        Task.Run(() =>
        {
            var drive = new DriveInfo(driveLetter);
            return drive.IsReady ? drive : null;
        });

    private static string DriveNotReadyResult(string driveLetter) =>
        JsonSerializer.Serialize(new
        {
            success = false,
            message = $"Drive '{driveLetter}' does not exist or is not ready."
        });

    /// <summary>
    /// defrag /A /V prints "Total fragmented space = 6%" (the label is translated on other
    /// Windows languages); it is the first "= n%" figure of the report. The progress lines
    /// ("Analysis: 63% complete...") have no "=" and are skipped. Null when there is none.
    /// </summary>
    private static double? ReadFragmentedSpacePercent(string defragOutput)
    {
        var match = Regex.Match(defragOutput, @"=\s*(\d+(?:[.,]\d+)?)\s*%");
        return match.Success
            ? double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// The last non-blank line of a command's output, where Windows tools put their error.
    /// </summary>
    private static string LastLine(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";

    /// <summary>
    /// Runs a script in Windows PowerShell and returns its standard output. The script is passed
    /// as one argument, so double quotes in it (Add-Type C#) cannot end -Command, and values go in
    /// as environment variables, never as script text. A non-zero exit code, text on standard
    /// error (as in the other PowerShell tools) or no output at all throws, so the calling tool's
    /// catch reports it as its error result.
    /// </summary>
    private static async Task<string> RunPowerShellScriptAsync(string script, IReadOnlyDictionary<string, string>? environment = null)
    {
        var (exitCode, output, error) = await RunCapturedProcessAsync(
            "powershell.exe",
            new[] { "-NoProfile", "-NonInteractive", "-Command", script },
            environment).ConfigureAwait(false);

        if (exitCode != 0 || !string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(output))
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? $"PowerShell exited with code {exitCode} without a result."
                : $"PowerShell error: {error.Trim()}");
        }

        return output;
    }

    /// <summary>
    /// Runs a program with both output streams captured. Arguments go through ArgumentList, so
    /// each reaches the program whole whatever quotes it holds, and values for a PowerShell script
    /// travel as environment variables instead of being spliced into its text. Both streams are
    /// read to the end before waiting for exit, together, so neither pipe can fill and stall the
    /// program. A program that cannot be started throws (Win32Exception when it does not exist).
    /// Without an encoding the output is read in the system's default one.
    /// </summary>
    private static async Task<(int ExitCode, string Output, string Error)> RunCapturedProcessAsync(
        string fileName,
        IEnumerable<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null,
        Encoding? outputEncoding = null)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = outputEncoding,
            StandardErrorEncoding = outputEncoding
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (environment != null)
        {
            foreach (var (name, value) in environment)
            {
                startInfo.Environment[name] = value;
            }
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Failed to start {fileName}");

        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        string output = await outputTask.ConfigureAwait(false);
        string error = await errorTask.ConfigureAwait(false);
        // The exit code is only valid after this wait returns.
        await process.WaitForExitAsync().ConfigureAwait(false);

        return (process.ExitCode, output, error);
    }
}

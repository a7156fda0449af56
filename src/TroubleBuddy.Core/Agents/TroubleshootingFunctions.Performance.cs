using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using TroubleBuddy.Core.Monitoring;
using TroubleBuddy.Models.Workflows.Performance;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Performance tools: emptying the temporary folders and checking Windows Update. Both run
/// PowerShell through RunPowerShellScriptAsync (TroubleshootingFunctions.Storage.cs).
/// </summary>
public static partial class TroubleshootingFunctions
{
    /// <summary>
    /// Empties the user's and Windows' temporary folders, leaving files in use, and reports the
    /// space freed.
    /// </summary>
    [Description("Empties the user's and Windows' temporary folders (TEMP and Windows\\Temp), skipping files in use, and reports the space freed.")]
    public static async Task<string> RunDiskCleanup()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Only the contents of $env:TEMP and $env:SystemRoot\Temp are touched; a folder whose
            // variable is unset (not Windows) is skipped. The walk never enters a link (junction,
            // symbolic link): the link itself is removed and what it points to, which may lie
            // outside these folders, is left alone. Remove-Item -Recurse is avoided because
            // Windows PowerShell 5.1 follows such links when deleting. A file that cannot be
            // removed, usually because it is in use, is counted and left; a folder still holding
            // one stays too. Only the sizes of files actually deleted count as freed.
            const string script = @"
                $ErrorActionPreference = 'Stop'
                $freedBytes = 0
                $itemsLeft = 0

                function Clear-TempFolder([string]$path) {
                    foreach ($item in @(Get-ChildItem -LiteralPath $path -Force -ErrorAction SilentlyContinue)) {
                        try {
                            if ($item.Attributes -band [IO.FileAttributes]::ReparsePoint) {
                                $item.Delete()
                            } elseif ($item.PSIsContainer) {
                                Clear-TempFolder $item.FullName
                                try { $item.Delete() } catch { }
                            } else {
                                $size = $item.Length
                                Remove-Item -LiteralPath $item.FullName -Force
                                $script:freedBytes += $size
                            }
                        } catch {
                            $script:itemsLeft++
                        }
                    }
                }

                $folders = @()
                $skipped = @()
                if ($env:TEMP) { $folders += $env:TEMP } else { $skipped += 'TEMP' }
                if ($env:SystemRoot) { $folders += (Join-Path $env:SystemRoot 'Temp') } else { $skipped += 'SystemRoot' }

                $cleaned = @()
                foreach ($folder in $folders) {
                    if (Test-Path -LiteralPath $folder -PathType Container) {
                        Clear-TempFolder $folder
                        $cleaned += $folder
                    }
                }

                @{
                    FreedBytes = $freedBytes
                    ItemsLeft = $itemsLeft
                    Cleaned = @($cleaned)
                    SkippedVariables = @($skipped)
                } | ConvertTo-Json -Compress
            ";

            var output = await RunPowerShellScriptAsync(script).ConfigureAwait(false);

            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            var cleaned = root.GetProperty("Cleaned").EnumerateArray().Select(folder => folder.GetString()!).ToList();
            var skippedVariables = root.GetProperty("SkippedVariables").EnumerateArray().Select(name => name.GetString()!).ToList();
            int itemsLeft = root.GetProperty("ItemsLeft").GetInt32();
            double spaceFreedMb = Math.Round(root.GetProperty("FreedBytes").GetDouble() / BytesPerMb, 2);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("RunDiskCleanup", stopwatch.Elapsed, "Performance");

            // With no temporary folder to clean nothing was done, which is reported as
            // success = false.
            if (cleaned.Count == 0)
            {
                var nothingDone = new DiskCleanResult(
                    false,
                    skippedVariables.Count > 0
                        ? $"No temporary folder found to clean ({string.Join(" and ", skippedVariables)} not set)."
                        : "No temporary folder found to clean.",
                    0);
                return JsonSerializer.Serialize(new { success = false, message = nothingDone.Message, result = nothingDone });
            }

            var message = $"Emptied {string.Join(" and ", cleaned)}. Freed {spaceFreedMb} MB.";
            if (itemsLeft > 0)
            {
                message += $" {itemsLeft} item(s) in use or protected were left in place.";
            }

            var cleanResult = new DiskCleanResult(true, message, spaceFreedMb);
            return JsonSerializer.Serialize(new
            {
                success = true,
                message,
                cleanedFolders = cleaned,
                skippedVariables = skippedVariables.Count > 0 ? skippedVariables : null,
                result = cleanResult
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("RunDiskCleanup", ex, "Performance");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to clean temporary files: {ex.Message}" });
        }
    }

    /// <summary>
    /// Asks the Windows Update Agent for updates that are not installed and not hidden, and lists
    /// their titles.
    /// </summary>
    [Description("Checks Windows Update for pending updates that are not yet installed and lists their titles. Does not install anything.")]
    public static async Task<string> CheckWindowsUpdates()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The search can take minutes: it contacts Windows Update. Its time is taken when it
            // returns, as an ISO 8601 UTC string so Windows PowerShell 5.1 and pwsh give the same
            // text. ResultCode 2 is Succeeded and 3 SucceededWithErrors; anything else (4 Failed,
            // 5 Aborted) means the list cannot be trusted.
            const string script = @"
                $ErrorActionPreference = 'Stop'
                $session = New-Object -ComObject Microsoft.Update.Session
                $searcher = $session.CreateUpdateSearcher()
                $searchResult = $searcher.Search('IsInstalled=0 and IsHidden=0')
                $checkedUtc = [DateTime]::UtcNow.ToString('o')
                $titles = @(foreach ($update in $searchResult.Updates) { [string]$update.Title })
                @{
                    ResultCode = [int]$searchResult.ResultCode
                    Titles = $titles
                    CheckedUtc = $checkedUtc
                } | ConvertTo-Json -Compress
            ";

            var output = await RunPowerShellScriptAsync(script).ConfigureAwait(false);

            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            int resultCode = root.GetProperty("ResultCode").GetInt32();
            if (resultCode is not (2 or 3))
            {
                throw new InvalidOperationException($"The Windows Update search did not complete (result code {resultCode}).");
            }

            var titles = root.GetProperty("Titles").EnumerateArray().Select(title => title.GetString()!).ToList();
            // "o" with a Z suffix parses back as DateTimeKind.Utc.
            var checkedUtc = root.GetProperty("CheckedUtc").GetDateTime();

            var message = titles.Count == 0
                ? "Windows is up to date: no pending updates."
                : $"{titles.Count} pending update(s): {string.Join("; ", titles)}.";
            if (resultCode == 3)
            {
                message += " The search reported errors, so the list may be incomplete.";
            }

            var updateResult = new WindowsUpdateResult(true, message, checkedUtc);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("CheckWindowsUpdates", stopwatch.Elapsed, "Performance");

            return JsonSerializer.Serialize(new
            {
                success = true,
                message,
                pendingCount = titles.Count,
                pendingUpdates = titles,
                result = updateResult
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("CheckWindowsUpdates", ex, "Performance");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to check Windows Update: {ex.Message}" });
        }
    }
}

using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using TroubleBuddy.Core.Monitoring;
using TroubleBuddy.Models.Workflows.Security;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Windows Defender and firewall tools. Every script runs in powershell.exe and prints one
/// compressed JSON object; dates are converted to ISO 8601 UTC in the script, because Windows
/// PowerShell 5.1 would otherwise write them as "\/Date(ms)\/".
/// </summary>
public static partial class TroubleshootingFunctions
{
    #region Security Tools

    /// <summary>
    /// Definitions older than this many days count as out of date in the security health check.
    /// </summary>
    private const int MaxDefenderSignatureAgeDays = 7;

    /// <summary>
    /// Reads real-time protection, cloud protection and the signature date from Defender.
    /// </summary>
    [Description("Gets Microsoft Defender Antivirus status: whether real-time protection and cloud-delivered protection are on, and when the virus definitions were last updated.")]
    public static async Task<string> GetDefenderStatus()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // MAPSReporting 0 means cloud-delivered protection is off; 1 (basic) and 2 (advanced)
            // both mean it is on.
            const string script = @"
                $status = Get-MpComputerStatus
                $preference = Get-MpPreference
                @{
                    RealTimeProtectionEnabled = [bool]$status.RealTimeProtectionEnabled
                    CloudProtectionEnabled = ($preference.MAPSReporting -ne 0)
                    SignaturesLastUpdatedUtc = $status.AntivirusSignatureLastUpdated.ToUniversalTime().ToString('o')
                } | ConvertTo-Json -Compress
            ";

            var data = await RunSecurityScriptAsync(script).ConfigureAwait(false);
            var defenderStatus = new DefenderStatusContext(
                data.GetProperty("RealTimeProtectionEnabled").GetBoolean(),
                data.GetProperty("CloudProtectionEnabled").GetBoolean(),
                data.GetProperty("SignaturesLastUpdatedUtc").GetDateTime().ToUniversalTime());

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("GetDefenderStatus", stopwatch.Elapsed, "Security");

            return JsonSerializer.Serialize(new
            {
                success = true,
                message = $"Real-time protection is {(defenderStatus.RealTimeProtectionEnabled ? "on" : "off")}, " +
                          $"cloud-delivered protection is {(defenderStatus.CloudProtectionEnabled ? "on" : "off")}, " +
                          $"and virus definitions were last updated {defenderStatus.SignaturesLastUpdatedUtc:yyyy-MM-dd HH:mm} UTC.",
                defenderStatus
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("GetDefenderStatus", ex, "Security");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to read Windows Defender status: {ex.Message}" });
        }
    }

    /// <summary>
    /// Runs Update-MpSignature and compares the signature date before and after it.
    /// </summary>
    [Description("Updates Microsoft Defender virus and threat definitions (signatures) to the latest version and reports when they were last updated.")]
    public static async Task<string> UpdateDefenderSignatures()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // A failed update is caught so its reason reaches the result together with the
            // signature date, which may still have moved. Failures reading the status end the
            // script and become this tool's error result.
            const string script = @"
                $before = (Get-MpComputerStatus).AntivirusSignatureLastUpdated
                $updateError = $null
                try { Update-MpSignature } catch { $updateError = $_.Exception.Message }
                $after = (Get-MpComputerStatus).AntivirusSignatureLastUpdated
                @{
                    BeforeUtc = if ($before) { $before.ToUniversalTime().ToString('o') } else { $null }
                    AfterUtc = if ($after) { $after.ToUniversalTime().ToString('o') } else { $null }
                    UpdateError = $updateError
                } | ConvertTo-Json -Compress
            ";

            var data = await RunSecurityScriptAsync(script).ConfigureAwait(false);
            var beforeUtc = ReadSignatureDateUtc(data.GetProperty("BeforeUtc"));
            var afterUtc = ReadSignatureDateUtc(data.GetProperty("AfterUtc"));
            var updateError = data.GetProperty("UpdateError").ValueKind == JsonValueKind.String
                ? data.GetProperty("UpdateError").GetString()
                : null;

            var dateMoved = afterUtc.HasValue && (!beforeUtc.HasValue || afterUtc > beforeUtc);
            var updated = dateMoved || updateError is null;
            var updateMessage = dateMoved
                ? $"Virus definitions updated; they are now dated {afterUtc:yyyy-MM-dd HH:mm} UTC."
                : updateError is null
                    ? $"Virus definitions were already up to date (dated {afterUtc:yyyy-MM-dd HH:mm} UTC)."
                    : $"Virus definitions could not be updated: {updateError}";
            var signatureUpdate = new SignatureUpdateResult(updated, afterUtc, updateMessage);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("UpdateDefenderSignatures", stopwatch.Elapsed, "Security");

            return JsonSerializer.Serialize(new
            {
                success = signatureUpdate.Updated,
                message = signatureUpdate.Message,
                signatureUpdate
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("UpdateDefenderSignatures", ex, "Security");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to update Windows Defender signatures: {ex.Message}" });
        }
    }

    /// <summary>
    /// Runs a quick scan to completion and lists the threats detected while it ran.
    /// </summary>
    [Description("Runs a Microsoft Defender quick scan of the places malware usually hides and waits for it to finish (this can take several minutes), then lists any threats it found.")]
    public static async Task<string> StartDefenderQuickScan()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Start-MpScan returns when the scan is done. A detection counts when it was first
            // seen or changed status after the scan began, so a known threat that is found again
            // is listed too. Names come from Get-MpThreat, matched by ThreatID.
            const string script = @"
                $names = @{}
                foreach ($threat in @(Get-MpThreat)) { $names[[string]$threat.ThreatID] = $threat.ThreatName }
                $started = Get-Date
                Start-MpScan -ScanType QuickScan
                $finished = Get-Date
                $found = @(Get-MpThreatDetection |
                    Where-Object { $_.InitialDetectionTime -ge $started -or $_.LastThreatStatusChangeTime -ge $started } |
                    ForEach-Object {
                        $name = $names[[string]$_.ThreatID]
                        if ($name) { $name } else { 'Threat ID ' + $_.ThreatID }
                    } | Select-Object -Unique)
                @{
                    Threats = $found
                    DurationSeconds = ($finished - $started).TotalSeconds
                } | ConvertTo-Json -Compress
            ";

            var data = await RunSecurityScriptAsync(script).ConfigureAwait(false);
            var threats = data.GetProperty("Threats").EnumerateArray()
                .Select(threat => threat.GetString() ?? string.Empty)
                .ToList();
            var scan = new DefenderScanResult(
                "QuickScan",
                threats.Count > 0,
                threats,
                TimeSpan.FromSeconds(data.GetProperty("DurationSeconds").GetDouble()));

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("StartDefenderQuickScan", stopwatch.Elapsed, "Security");

            var duration = $"{(int)scan.Duration.TotalMinutes} min {scan.Duration.Seconds} s";
            return JsonSerializer.Serialize(new
            {
                success = true,
                message = scan.ThreatsFound
                    ? $"Quick scan finished in {duration} and found {threats.Count} threat(s): {string.Join(", ", threats)}. Use GetThreatDetections to see what Defender did with them."
                    : $"Quick scan finished in {duration}. No threats found.",
                scan
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("StartDefenderQuickScan", ex, "Security");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to run Windows Defender quick scan: {ex.Message}" });
        }
    }

    /// <summary>
    /// Schedules a Microsoft Defender Offline scan, which restarts the PC.
    /// </summary>
    [Description("Starts a Microsoft Defender Offline scan, which finds malware that hides while Windows is running. WARNING: the PC restarts right away to run it; ask the user to save their work first.")]
    public static async Task<string> ScheduleDefenderOfflineScan()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Start-MpWDOScan returns once the offline scan is set up; Windows then restarts on
            // its own, so the time it returned is when the scan was scheduled for.
            const string script = @"
                Start-MpWDOScan
                @{
                    ScheduledForUtc = (Get-Date).ToUniversalTime().ToString('o')
                } | ConvertTo-Json -Compress
            ";

            var data = await RunSecurityScriptAsync(script).ConfigureAwait(false);
            var offlineScan = new OfflineScanScheduledResult(
                true,
                data.GetProperty("ScheduledForUtc").GetDateTime().ToUniversalTime());

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("ScheduleDefenderOfflineScan", stopwatch.Elapsed, "Security");

            return JsonSerializer.Serialize(new
            {
                success = true,
                message = "Microsoft Defender Offline scan scheduled. The PC will restart shortly to run it, so save and close any open work now. " +
                          "The scan runs before Windows starts, then Windows starts again; results appear in Windows Security under Protection history.",
                offlineScan
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("ScheduleDefenderOfflineScan", ex, "Security");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to schedule Windows Defender offline scan: {ex.Message}" });
        }
    }

    /// <summary>
    /// Lists Defender's threat detections with name, severity and what to do about each.
    /// </summary>
    [Description("Lists the threats Microsoft Defender has detected on this PC, with each threat's name, severity, detection time and recommended action.")]
    public static async Task<string> GetThreatDetections()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // -InputObject keeps the list a JSON array even with zero or one detection. A
            // detection whose threat Get-MpThreat no longer reports keeps its ThreatID as name
            // and gets severity and category 0 (unknown).
            const string script = @"
                $threats = @{}
                foreach ($threat in @(Get-MpThreat)) { $threats[[string]$threat.ThreatID] = $threat }
                $detections = @(Get-MpThreatDetection | ForEach-Object {
                    $threat = $threats[[string]$_.ThreatID]
                    @{
                        Name = if ($threat) { $threat.ThreatName } else { 'Threat ID ' + $_.ThreatID }
                        SeverityId = if ($threat) { [int]$threat.SeverityID } else { 0 }
                        CategoryId = if ($threat) { [int]$threat.CategoryID } else { 0 }
                        ThreatStatusId = [int]$_.ThreatStatusID
                        DetectedAtUtc = $_.InitialDetectionTime.ToUniversalTime().ToString('o')
                    }
                })
                ConvertTo-Json -InputObject $detections -Compress
            ";

            var data = await RunSecurityScriptAsync(script).ConfigureAwait(false);
            var threats = data.EnumerateArray()
                .Select(detection => new ThreatDetection(
                    detection.GetProperty("Name").GetString() ?? string.Empty,
                    GetThreatSeverityName(detection.GetProperty("SeverityId").GetInt32()),
                    detection.GetProperty("DetectedAtUtc").GetDateTime().ToUniversalTime(),
                    GetRecommendedThreatAction(
                        detection.GetProperty("ThreatStatusId").GetInt32(),
                        detection.GetProperty("CategoryId").GetInt32())))
                .OrderByDescending(threat => threat.DetectedAtUtc)
                .ToList();
            var threatDetections = new ThreatDetectionsContext(threats);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("GetThreatDetections", stopwatch.Elapsed, "Security");

            return JsonSerializer.Serialize(new
            {
                success = true,
                message = threats.Count > 0
                    ? $"Windows Defender has detected {threats.Count} threat(s)."
                    : "Windows Defender has not detected any threats.",
                threatDetections
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("GetThreatDetections", ex, "Security");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to read Windows Defender threat detections: {ex.Message}" });
        }
    }

    /// <summary>
    /// Checks Defender protection, signature age and the firewall profiles.
    /// </summary>
    [Description("Runs a basic security health check: Microsoft Defender real-time protection, cloud-delivered protection, virus definition age, and whether each Windows Firewall profile is on. Lists every problem found.")]
    public static async Task<string> RunSecurityHealthCheck()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Enabled is compared as text because it is a GpoBoolean enum on Windows, not a bool.
            const string script = @"
                $status = Get-MpComputerStatus
                $preference = Get-MpPreference
                $disabledProfiles = @(Get-NetFirewallProfile |
                    Where-Object { [string]$_.Enabled -eq 'False' } |
                    ForEach-Object { [string]$_.Name })
                @{
                    RealTimeProtectionEnabled = [bool]$status.RealTimeProtectionEnabled
                    CloudProtectionEnabled = ($preference.MAPSReporting -ne 0)
                    SignaturesLastUpdatedUtc = $status.AntivirusSignatureLastUpdated.ToUniversalTime().ToString('o')
                    DisabledFirewallProfiles = $disabledProfiles
                } | ConvertTo-Json -Compress
            ";

            var data = await RunSecurityScriptAsync(script).ConfigureAwait(false);
            var issues = new List<string>();

            if (!data.GetProperty("RealTimeProtectionEnabled").GetBoolean())
            {
                issues.Add("Microsoft Defender real-time protection is off.");
            }

            if (!data.GetProperty("CloudProtectionEnabled").GetBoolean())
            {
                issues.Add("Microsoft Defender cloud-delivered protection is off.");
            }

            var signaturesUtc = data.GetProperty("SignaturesLastUpdatedUtc").GetDateTime().ToUniversalTime();
            var signatureAgeDays = (DateTime.UtcNow - signaturesUtc).TotalDays;
            if (signatureAgeDays > MaxDefenderSignatureAgeDays)
            {
                issues.Add($"Virus definitions are {(int)signatureAgeDays} days old (last updated {signaturesUtc:yyyy-MM-dd} UTC); they should be no older than {MaxDefenderSignatureAgeDays} days.");
            }

            foreach (var profile in data.GetProperty("DisabledFirewallProfiles").EnumerateArray())
            {
                issues.Add($"Windows Firewall is off for the {profile.GetString()} network profile.");
            }

            var healthCheck = new SecurityHealthCheckResult(issues.Count == 0, issues);

            stopwatch.Stop();
            SentryMonitoringService.TrackPerformance("RunSecurityHealthCheck", stopwatch.Elapsed, "Security");

            return JsonSerializer.Serialize(new
            {
                success = true,
                message = healthCheck.Passed
                    ? "Security health check passed: real-time and cloud-delivered protection are on, virus definitions are current, and every firewall profile is on."
                    : $"Security health check found {issues.Count} problem(s): {string.Join(" ", issues)}",
                healthCheck
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            SentryMonitoringService.CaptureExecutorError("RunSecurityHealthCheck", ex, "Security");
            return JsonSerializer.Serialize(new { success = false, message = $"Failed to run security health check: {ex.Message}" });
        }
    }

    /// <summary>
    /// Runs a security script in powershell.exe and returns the JSON it printed.
    /// </summary>
    private static async Task<JsonElement> RunSecurityScriptAsync(string script)
    {
        // 'Stop' turns every cmdlet error, including a missing Defender cmdlet, into a non-zero
        // exit. Progress and warnings are silenced: warnings go to stdout and would break the
        // JSON, and progress records reach stderr as CLIXML in Windows PowerShell.
        const string prologue = @"
            $ErrorActionPreference = 'Stop'
            $ProgressPreference = 'SilentlyContinue'
            $WarningPreference = 'SilentlyContinue'
        ";

        // RunPowerShellScriptAsync (TroubleshootingFunctions.Storage.cs) throws on a non-zero
        // exit or error text, with PowerShell's error.
        var output = await RunPowerShellScriptAsync(prologue + script).ConfigureAwait(false);

        // Empty or non-JSON output throws here and is reported by the calling tool.
        return JsonSerializer.Deserialize<JsonElement>(output);
    }

    /// <summary>
    /// The script writes null for a signature date Defender does not report.
    /// </summary>
    private static DateTime? ReadSignatureDateUtc(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetDateTime().ToUniversalTime() : null;

    /// <summary>
    /// Defender's SeverityID values: 1 low, 2 moderate, 4 high, 5 severe; anything else is unknown.
    /// </summary>
    private static string GetThreatSeverityName(int severityId) => severityId switch
    {
        1 => "Low",
        2 => "Moderate",
        4 => "High",
        5 => "Severe",
        _ => "Unknown"
    };

    /// <summary>
    /// Advice from the detection's ThreatStatusID (what Defender did) and the threat's CategoryID
    /// (27 is potentially unwanted software).
    /// </summary>
    private static string GetRecommendedThreatAction(int threatStatusId, int categoryId) => threatStatusId switch
    {
        2 => "None: Defender cleaned it.",
        3 => "None: Defender quarantined it.",
        4 => "None: Defender removed it.",
        6 => "None: Defender blocked it.",
        5 => "It was allowed. Keep it only if you trust it; otherwise remove it from Defender's allowed threats and run a quick scan.",
        _ when categoryId == 27 => "Potentially unwanted app still present: uninstall it if you did not mean to install it, then run a quick scan.",
        _ => "Not removed yet: run a Microsoft Defender Offline scan (ScheduleDefenderOfflineScan) to remove it."
    };

    #endregion
}

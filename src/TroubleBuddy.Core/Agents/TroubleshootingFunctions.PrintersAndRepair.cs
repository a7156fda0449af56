/*
 * Runs Windows PowerShell as a child process to list printers and to launch an installed
 * application's repair program, returning each outcome as a JSON string. Both methods pass the
 * user-supplied name to the script through an environment variable. Each then reads the script's
 * standard output and error, waits for it to exit, and parses the JSON it wrote into a dictionary
 * of JsonElement values. Errors thrown in either try block end in its catch, which reports to
 * SentryMonitoringService.CaptureExecutorError and returns success=false with the exception
 * message. TrackPerformance is called only after a script has run without error; the not-found and
 * no-repair results skip it.
 */
using System.ComponentModel;
using System.Text.Json;
using TroubleBuddy.Core.Monitoring;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Troubleshooting function tools for Microsoft.Extensions.AI integration
/// </summary>
public static partial class TroubleshootingFunctions
{
    #region Printer Functions

    /// <summary>
    /// With a name, returns that printer's details plus its print configuration; without one,
    /// returns every printer and which one is the default. A named printer that does not exist
    /// gives success=false with a not-found message rather than an error report.
    /// </summary>
    [Description("List all printers on the system with their status")]
    public static async Task<string> ListPrinters(
        [Description("The name of a specific printer to get details for (optional - leave empty for all printers)")] string? printerName = null)
    {
        // Started before PowerShell is launched, so executionId in the result is the whole call's
        // duration in milliseconds, including process start-up.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Whitespace-only names count as absent, so "  " lists all printers.
            var hasPrinterName = !string.IsNullOrWhiteSpace(printerName);
            // Both scripts write a single compressed JSON line; the list script uses -Depth 10 so
            // the per-printer tables nested inside Printers are written out as JSON objects.
            string script;

            // If printer name is provided, get detailed info for that printer
            if (hasPrinterName)
            {
                // Only the doubled braces become literal braces in this interpolated string; the $
                // signs are left for PowerShell. Get-PrintConfiguration fails for some printers;
                // that failure is silenced, so the printer's own details are still returned and
                // the configuration fields stay empty.
                script = $@"
                    $ErrorActionPreference = 'Stop';
                    
                    $printer = Get-Printer -Name $env:TB_PRINTER_NAME;
                    $printerConfig = Get-PrintConfiguration -PrinterName $env:TB_PRINTER_NAME -ErrorAction SilentlyContinue;
                    
                    $details = @{{
                        Name = $printer.Name
                        Type = $printer.Type.ToString()
                        DriverName = $printer.DriverName
                        PortName = $printer.PortName
                        Location = $printer.Location
                        Comment = $printer.Comment
                        Shared = $printer.Shared
                        ShareName = $printer.ShareName
                        Published = $printer.Published
                        JobCount = $printer.JobCount
                        Status = $printer.PrinterStatus.ToString()
                        DeviceType = $printer.DeviceType
                        Datatype = $printer.Datatype
                        Color = $printerConfig.Color
                        DuplexingMode = [string]$printerConfig.DuplexingMode
                        PaperSize = [string]$printerConfig.PaperSize
                        PrintTicketXml = $printerConfig.PrintTicketXml
                    }} | ConvertTo-Json -Compress;
                    
                    Write-Output $details;
                ";
            }
            else
            {
                // If no printer name provided, get all printers
                script = @"
                    $ErrorActionPreference = 'Stop';
                    
                    # Get all printers
                    $printers = Get-Printer | Select-Object -Property Name, Type, DriverName, PortName, Shared, Published, JobCount, PrinterStatus, DeviceType, Location, Comment;
                    
                    # Get default printer
                    $defaultPrinter = (Get-CimInstance -ClassName Win32_Printer | Where-Object { $_.Default -eq $true }).Name;
                    
                    $result = @{
                        DefaultPrinter = $defaultPrinter
                        Printers = @($printers | ForEach-Object {
                            @{
                                Name = $_.Name
                                Type = $_.Type.ToString()
                                DriverName = $_.DriverName
                                PortName = $_.PortName
                                IsShared = $_.Shared
                                IsPublished = $_.Published
                                JobCount = $_.JobCount
                                Status = $_.PrinterStatus.ToString()
                                DeviceType = $_.DeviceType
                                Location = $_.Location
                                Comment = $_.Comment
                                IsDefault = ($_.Name -eq $defaultPrinter)
                            }
                        })
                    } | ConvertTo-Json -Compress -Depth 10;
                    
                    Write-Output $result;
                ";
            }

            // Neither script contains a double quote, so wrapping it in quotes passes the whole
            // script as one -Command argument; a double quote added to either script would end the
            // argument early.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"{script}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            if (hasPrinterName)
            {
                // The script reads this as $env:TB_PRINTER_NAME, a value and never script text, so
                // quotes or $ in a printer name are not parsed by PowerShell.
                startInfo.Environment["TB_PRINTER_NAME"] = printerName;
            }

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start PowerShell process");
            }

            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            // Unlike RepairSoftware, any text on standard error fails the call even when the exit
            // code is 0. With 'Stop' set, a failing cmdlet ends the script with a nonzero code and
            // its message appears in error.
            if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(error))
            {
                // Check if printer was found
                if (hasPrinterName && (error.Contains("Cannot find") || error.Contains("does not exist")))
                {
                    // A missing named printer is recognised only by these phrases in the error
                    // text; it returns without timing or error reporting, while any other failure
                    // is thrown into the catch below.
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = $"Printer '{printerName}' not found."
                    });
                }
                throw new InvalidOperationException($"PowerShell error: {error}");
            }

            stopwatch.Stop();
            // Timing is recorded before the output is parsed, so a parse failure below is tracked
            // here and also reported as an error in the catch.
            SentryMonitoringService.TrackPerformance("ListPrinters", stopwatch.Elapsed, "General");

            if (hasPrinterName)
            {
                // The named script writes one JSON object, so each field becomes a key and its raw
                // value is passed through unchanged under printer.
                var printer = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(output);

                return JsonSerializer.Serialize(new
                {
                    success = true,
                    printerName = printerName,
                    printer = printer,
                    message = $"Retrieved details for printer '{printerName}'.",
                    executionId = stopwatch.ElapsedMilliseconds
                });
            }

            var result = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(output);
            // The indexer throws KeyNotFoundException if Printers is absent, which the catch turns
            // into a failure result. The script wraps the list in @(...), so zero printers gives
            // [] and printerCount 0.
            var printers = result?["Printers"];
            var printerCount = printers?.GetArrayLength() ?? 0;

            // defaultPrinter is null when no Win32_Printer reports Default, because GetString
            // returns null for a JSON null.
            return JsonSerializer.Serialize(new
            {
                success = true,
                printerCount = printerCount,
                defaultPrinter = result?["DefaultPrinter"].GetString(),
                printers = printers,
                message = printerCount > 0 
                    ? $"Found {printerCount} printer(s)."
                    : "No printers found on this system.",
                executionId = stopwatch.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Every thrown error ends here, including a failed process start, a PowerShell error
            // and a JSON parse failure. The caller gets success=false with the exception text
            // instead of an exception.
            SentryMonitoringService.CaptureExecutorError("ListPrinters", ex, "General");
            
            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to retrieve printer information: {ex.Message}"
            });
        }
    }

    #endregion

    #region Software Functions

    /// <summary>
    /// Two lookups run. GetInstalledProgramByNameAsync must find the name first; then the script
    /// searches the registry uninstall entries on its own, and only a matching entry with a
    /// ModifyPath is started.
    /// </summary>
    [Description("Repair an installed application (only works for apps with built-in repair capability)")]
    public static async Task<string> RepairSoftware(
        [Description("The name of the application to repair")] string softwareName)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var program = await GetInstalledProgramByNameAsync(softwareName).ConfigureAwait(false);

            // An unknown name stops here, before PowerShell starts, with no timing or error
            // report.
            if (program is null)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = $"Software '{softwareName}' not found in installed programs."
                });
            }

            // The script reaches PowerShell whole through ArgumentList, so "*$appName*" stays
            // quoted. A name holding * or ? is read as a wildcard, and only the first 64-bit HKLM
            // uninstall entry that matches is checked. ModifyPath is a command line (the program,
            // quoted when its path holds spaces, then its arguments), split for Start-Process;
            // 'Stop' makes a start that fails end the script with a nonzero exit code.
            var script = $@"
                $appName = $env:TB_SOFTWARE_NAME
                
                # Try to find app with repair capability
                $app = Get-ItemProperty HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\* |
                       Where-Object {{$_.DisplayName -like ""*$appName*""}} |
                       Select-Object -First 1
                
                if ($app -and $app.ModifyPath) {{
                    $ErrorActionPreference = 'Stop'
                    $null = $app.ModifyPath -match '^\s*""([^""]+)""\s*(.*)$' -or $app.ModifyPath -match '^\s*(\S+)\s*(.*)$'
                    $startArgs = @{{ FilePath = $Matches[1] }}
                    if ($Matches[2]) {{ $startArgs.ArgumentList = $Matches[2] }}
                    Start-Process @startArgs
                    @{{
                        Found = $true
                        HasRepair = $true
                        ModifyPath = $app.ModifyPath
                    }} | ConvertTo-Json -Compress
                }} else {{
                    @{{
                        Found = $app -ne $null
                        HasRepair = $false
                    }} | ConvertTo-Json -Compress
                }}
            ";

            // The script's ModifyPath split works like this: "C:\Program Files\App\setup.exe"
            // /repair gives FilePath C:\Program Files\App\setup.exe and ArgumentList /repair.
            // repair.exe alone leaves $Matches[2] empty, so no ArgumentList is passed.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", script },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Passed as an environment value, the name is matched as a -like pattern but never
            // parsed as script text.
            startInfo.Environment["TB_SOFTWARE_NAME"] = softwareName;

            using var process = System.Diagnostics.Process.Start(startInfo)
                ?? throw new InvalidOperationException("Failed to start PowerShell process");
            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            // A failed script (nonzero exit code, as when the repair program did not start, or no
            // output) is reported as a failure by the catch.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                // Standard error is not checked on its own. The script sets 'Stop' only inside the
                // repair branch, so a non-terminating lookup error that still comes with valid
                // output goes on to parsing.
                throw new InvalidOperationException($"PowerShell error: {error}");
            }

            var appInfo = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(output);

            // HasRepair is false both for an entry without ModifyPath and for no matching registry
            // entry (Found false). So a program found by GetInstalledProgramByNameAsync but missed
            // by the script still gets the no-repair message. A missing HasRepair key throws into
            // the catch.
            if (appInfo?["HasRepair"].GetBoolean() != true)
            {
                // The clock is stopped for executionId, but this result is not sent to
                // TrackPerformance.
                stopwatch.Stop();
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = $"'{softwareName}' does not support repair functionality.",
                    suggestion = "Try uninstalling and reinstalling the application instead.",
                    executionId = stopwatch.ElapsedMilliseconds
                });
            }

            stopwatch.Stop();
            // Start-Process returns without waiting, so this measures the launch of the repair
            // program, not the repair itself.
            SentryMonitoringService.TrackPerformance("RepairSoftware", stopwatch.Elapsed, "Software");

            // The repair program has started. The result names the entry from
            // GetInstalledProgramByNameAsync, which may differ from the registry entry the script
            // matched.
            return JsonSerializer.Serialize(new
            {
                success = true,
                message = $"Repair initiated for '{program.Name}'. Follow the on-screen prompts.",
                suggestion = "The repair wizard may open in a separate window.",
                executionId = stopwatch.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Reached for a failed process start, a nonzero exit, empty output or unparseable
            // JSON; the stopwatch is stopped, but its time is not reported.
            SentryMonitoringService.CaptureExecutorError("RepairSoftware", ex, "Software");
            
            return JsonSerializer.Serialize(new
            {
                success = false,
                message = $"Failed to initiate repair: {ex.Message}"
            });
        }
    }

    #endregion
}

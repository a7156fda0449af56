/*
 * Gathers Windows system facts and Plug and Play device lists by running generated PowerShell
 * scripts and reshaping their JSON into result strings for the caller. Both methods follow the
 * same path. They build a script, run it in a hidden powershell.exe, read its stdout and stderr,
 * and parse stdout as a flat dictionary of JSON elements. Then they record timing with
 * SentryMonitoringService and serialize an anonymous object. Any exception along the way is
 * reported to SentryMonitoringService and becomes a JSON object with Success false and an Error
 * message, so callers get a string back instead of an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using TroubleBuddy.Core.Monitoring;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// System information and diagnostics utilities for TroubleBuddy
/// </summary>
public static partial class TroubleshootingFunctions
{
    /// <summary>
    /// Gets system information (OS, hardware, memory, BIOS, uptime)
    /// </summary>
    public static async Task<string> GetSystemInformationAsync(bool detailed = false)
    {
        // Started before the try, so the elapsed time covers script execution, parsing and
        // reshaping; ExecutionTimeMs is read after Stop, so it matches the value sent to
        // TrackPerformance.
        var sw = Stopwatch.StartNew();
        
        // Any exception in the body, including a missing JSON key or a wrong element type, lands
        // in the catch below and is turned into a Success=false result.
        try
        {
            // Both scripts set ErrorActionPreference to Stop so a failing CIM query ends the
            // script with an error, which the exit-code and stderr check below turns into an
            // exception. The detailed script's keys must match the names read back after parsing.
            // FreePhysicalMemory is reported in kilobytes, so dividing it by 1MB gives gigabytes.
            // Uptime is split into floored days plus the hours and minutes components; for
            // example, 2 days 5 hours 30 minutes gives 2, 5 and 30. Used memory is total minus
            // free: 15.85 total and 6.2 free give 9.65 used and 60.9 percent.
            string command = detailed 
                ? @"
                    $ErrorActionPreference = 'Stop';
                    
                    # Get computer system info
                    $cs = Get-CimInstance -ClassName Win32_ComputerSystem;
                    $os = Get-CimInstance -ClassName Win32_OperatingSystem;
                    $cpu = Get-CimInstance -ClassName Win32_Processor | Select-Object -First 1;
                    $bios = Get-CimInstance -ClassName Win32_BIOS;
                    
                    # Calculate uptime
                    $bootTime = $os.LastBootUpTime;
                    $uptime = (Get-Date) - $bootTime;
                    
                    # Memory info
                    $totalMemoryGB = [math]::Round($cs.TotalPhysicalMemory / 1GB, 2);
                    $freeMemoryGB = [math]::Round($os.FreePhysicalMemory / 1MB, 2);
                    $usedMemoryGB = [math]::Round($totalMemoryGB - $freeMemoryGB, 2);
                    
                    # Build JSON output
                    $info = @{
                        ComputerName = $cs.Name
                        Username = $env:USERNAME
                        Domain = $cs.Domain
                        Manufacturer = $cs.Manufacturer
                        Model = $cs.Model
                        SystemType = $cs.SystemType
                        OSName = $os.Caption
                        OSVersion = $os.Version
                        OSBuild = $os.BuildNumber
                        OSArchitecture = $os.OSArchitecture
                        InstallDate = $os.InstallDate.ToString('yyyy-MM-dd HH:mm:ss')
                        LastBootTime = $bootTime.ToString('yyyy-MM-dd HH:mm:ss')
                        UptimeDays = [math]::Floor($uptime.TotalDays)
                        UptimeHours = $uptime.Hours
                        UptimeMinutes = $uptime.Minutes
                        ProcessorName = $cpu.Name
                        ProcessorCores = $cpu.NumberOfCores
                        ProcessorLogicalProcessors = $cpu.NumberOfLogicalProcessors
                        ProcessorMaxClockSpeedMHz = $cpu.MaxClockSpeed
                        TotalMemoryGB = $totalMemoryGB
                        UsedMemoryGB = $usedMemoryGB
                        FreeMemoryGB = $freeMemoryGB
                        MemoryUsagePercent = [math]::Round(($usedMemoryGB / $totalMemoryGB) * 100, 1)
                        BIOSVersion = $bios.SMBIOSBIOSVersion
                        BIOSManufacturer = $bios.Manufacturer
                        SerialNumber = $bios.SerialNumber
                        WindowsDirectory = $os.WindowsDirectory
                        SystemDirectory = $os.SystemDirectory
                        BootDevice = $os.BootDevice
                        Locale = $os.Locale
                        TimeZone = (Get-TimeZone).DisplayName
                    } | ConvertTo-Json -Compress;
                    
                    Write-Output $info;
                "
                : @"
                    $ErrorActionPreference = 'Stop';
                    
                    # Get basic system info
                    $cs = Get-CimInstance -ClassName Win32_ComputerSystem;
                    $os = Get-CimInstance -ClassName Win32_OperatingSystem;
                    $cpu = Get-CimInstance -ClassName Win32_Processor | Select-Object -First 1;
                    
                    # Memory info
                    $totalMemoryGB = [math]::Round($cs.TotalPhysicalMemory / 1GB, 2);
                    
                    $info = @{
                        OSName = $os.Caption
                        OSBuild = $os.BuildNumber
                        ProcessorName = $cpu.Name
                        ProcessorCores = $cpu.NumberOfCores
                        TotalMemoryGB = $totalMemoryGB
                        Model = $cs.Model
                    } | ConvertTo-Json -Compress;
                    
                    Write-Output $info;
                ";

            // UseShellExecute must be false for stdout and stderr to be redirected. NoProfile
            // keeps profile scripts from adding output ahead of the JSON, and the script text goes
            // to -Command inside double quotes.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"{command}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(psi);
            // Process.Start can return null instead of throwing, so that case is turned into an
            // exception that goes down the common error path.
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start PowerShell process");
            }

            // Stdout is read to the end before stderr, and both are read before waiting for exit,
            // so the full text of both streams is available to the check below.
            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            
            await process.WaitForExitAsync().ConfigureAwait(false);

            // The call fails on a non-zero exit code or on any non-blank stderr text, even when
            // the exit code is 0, and the stderr text becomes the error message.
            if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(error))
            {
                throw new InvalidOperationException($"PowerShell error: {error}");
            }

            // The script emits one compressed JSON object, so it is parsed as a flat
            // key-to-element map. Empty or non-JSON output throws here and is reported as a
            // failure.
            var jsonDoc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(output);
            sw.Stop();

            // Performance is only recorded on the success path; failures are reported through
            // CaptureExecutorError instead.
            SentryMonitoringService.TrackPerformance("GetSystemInformation", sw.Elapsed, "General");

            if (detailed)
            {
                // The null-conditional chain yields null only if the output was the JSON literal
                // null, and then the uptime parts fall back to 0. A missing key still throws.
                var uptimeDays = jsonDoc?["UptimeDays"].GetInt32() ?? 0;
                var uptimeHours = jsonDoc?["UptimeHours"].GetInt32() ?? 0;
                var uptimeMinutes = jsonDoc?["UptimeMinutes"].GetInt32() ?? 0;
                // Uptime becomes a compact string such as "2d 5h 30m".
                var uptimeString = $"{uptimeDays}d {uptimeHours}h {uptimeMinutes}m";

                // The flat script keys are regrouped into computer, operating system, processor,
                // memory and BIOS sections. Each Get call must match the JSON type the script
                // produced, or it throws and the whole result becomes a failure.
                return JsonSerializer.Serialize(new
                {
                    Success = true,
                    ComputerInfo = new
                    {
                        ComputerName = jsonDoc?["ComputerName"].GetString(),
                        Username = jsonDoc?["Username"].GetString(),
                        Domain = jsonDoc?["Domain"].GetString(),
                        Manufacturer = jsonDoc?["Manufacturer"].GetString(),
                        Model = jsonDoc?["Model"].GetString(),
                        SystemType = jsonDoc?["SystemType"].GetString(),
                        SerialNumber = jsonDoc?["SerialNumber"].GetString()
                    },
                    OperatingSystem = new
                    {
                        Name = jsonDoc?["OSName"].GetString(),
                        Version = jsonDoc?["OSVersion"].GetString(),
                        Build = jsonDoc?["OSBuild"].GetString(),
                        Architecture = jsonDoc?["OSArchitecture"].GetString(),
                        InstallDate = jsonDoc?["InstallDate"].GetString(),
                        LastBootTime = jsonDoc?["LastBootTime"].GetString(),
                        Uptime = uptimeString,
                        WindowsDirectory = jsonDoc?["WindowsDirectory"].GetString(),
                        TimeZone = jsonDoc?["TimeZone"].GetString()
                    },
                    Processor = new
                    {
                        ProcessorName = jsonDoc?["ProcessorName"].GetString(),
                        ProcessorCores = jsonDoc?["ProcessorCores"].GetInt32(),
                        ProcessorLogicalProcessors = jsonDoc?["ProcessorLogicalProcessors"].GetInt32(),
                        MaxClockSpeedMHz = jsonDoc?["ProcessorMaxClockSpeedMHz"].GetInt32()
                    },
                    Memory = new
                    {
                        TotalMemoryGB = jsonDoc?["TotalMemoryGB"].GetDouble(),
                        UsedMemoryGB = jsonDoc?["UsedMemoryGB"].GetDouble(),
                        FreeMemoryGB = jsonDoc?["FreeMemoryGB"].GetDouble(),
                        MemoryUsagePercent = jsonDoc?["MemoryUsagePercent"].GetDouble()
                    },
                    BIOS = new
                    {
                        Version = jsonDoc?["BIOSVersion"].GetString(),
                        Manufacturer = jsonDoc?["BIOSManufacturer"].GetString()
                    },
                    Message = "System information retrieved successfully.",
                    ExecutionTimeMs = sw.ElapsedMilliseconds
                });
            }
            else
            {
                // The basic result repeats the six script values and adds a one-line Summary. For
                // example, OSName, a processor name, 8 cores and 15.85 GB give "OSName | CPU (8
                // cores) | 15.85 GB RAM".
                return JsonSerializer.Serialize(new
                {
                    Success = true,
                    OSName = jsonDoc?["OSName"].GetString(),
                    OSBuild = jsonDoc?["OSBuild"].GetString(),
                    ProcessorName = jsonDoc?["ProcessorName"].GetString(),
                    ProcessorCores = jsonDoc?["ProcessorCores"].GetInt32(),
                    TotalMemoryGB = jsonDoc?["TotalMemoryGB"].GetDouble(),
                    Model = jsonDoc?["Model"].GetString(),
                    Summary = $"{jsonDoc?["OSName"].GetString()} | {jsonDoc?["ProcessorName"].GetString()} ({jsonDoc?["ProcessorCores"].GetInt32()} cores) | {jsonDoc?["TotalMemoryGB"].GetDouble()} GB RAM",
                    ExecutionTimeMs = sw.ElapsedMilliseconds
                });
            }
        }
        catch (Exception ex)
        {
            // Stop is called here as well because the try may have exited before the success-path
            // Stop.
            sw.Stop();
            // Errors are reported under the same operation name used for the success timing.
            SentryMonitoringService.CaptureExecutorError("GetSystemInformation", ex, "General");
            
            // The failure shape carries only Success and Error, with no timing field, so callers
            // must check Success before reading any other property.
            return JsonSerializer.Serialize(new { 
                Success = false, 
                Error = $"Failed to retrieve system information: {ex.Message}" 
            });
        }
    }

    /// <summary>
    /// Lists connected devices (USB, Bluetooth, Display, Audio, etc.)
    /// </summary>
    public static async Task<string> ListConnectedDevicesAsync(string deviceType = "usb", string filterByStatus = "all")
    {
        // Covers script build, execution and parsing; the result's ExecutionTimeMs is taken after
        // Stop.
        var sw = Stopwatch.StartNew();
        
        try
        {
            // Lowercasing makes both switch matches case-insensitive, and the lowered values are
            // the ones echoed back as DeviceType and FilterByStatus. A null argument throws here
            // and ends up in the catch.
            deviceType = deviceType.ToLowerInvariant();
            filterByStatus = filterByStatus.ToLowerInvariant();

            // "bluetooth", "display" and "audio" keep the device setup classes Windows files them
            // under; any other deviceType applies no class filter. The trailing "-and " is
            // required because the status filter is appended directly after it.
            string classFilter = deviceType switch
            {
                "usb" => "$_.InstanceId -like 'USB*' -and ",
                "bluetooth" => "$_.Class -eq 'Bluetooth' -and ",
                "display" => "$_.Class -in 'Display','Monitor' -and ",
                "audio" => "$_.Class -in 'AudioEndpoint','MEDIA' -and ",
                _ => ""
            };

            // Only apply status filter if explicitly requested
            string statusFilter = filterByStatus switch
            {
                "ok" => "$_.Status -eq 'OK'",
                "problem" => "($_.Status -eq 'Error' -or $_.Status -eq 'Degraded' -or $_.Status -eq 'Unknown')",
                _ => "$_.Status -ne 'Unknown'" // For "all", only exclude truly unknown devices
            };

            // Because this is an interpolated verbatim string, doubled braces produce literal
            // PowerShell braces while {classFilter}{statusFilter} are spliced into the
            // Where-Object block. For example, "usb" with "ok" gives "$_.InstanceId -like 'USB*'
            // -and $_.Status -eq 'OK'". Devices are grouped by Class into categories, and the
            // total is computed by running the same filter a second time. Depth 10 lets the nested
            // Devices arrays serialize instead of being cut off at ConvertTo-Json's default depth.
            var command = $@"
                $ErrorActionPreference = 'Stop';
                
                # Get filtered PnP devices
                $devices = Get-PnpDevice | Where-Object {{ {classFilter}{statusFilter} }} | 
                    Select-Object -Property FriendlyName, DeviceID, Class, Manufacturer, Status, InstanceId |
                    Group-Object -Property Class |
                    ForEach-Object {{
                        @{{
                            Category = $_.Name
                            Count = $_.Count
                            Devices = @($_.Group | ForEach-Object {{
                                @{{
                                    Name = $_.FriendlyName
                                    DeviceID = $_.DeviceID
                                    Manufacturer = $_.Manufacturer
                                    Status = $_.Status.ToString()
                                    InstanceId = $_.InstanceId
                                }}
                            }})
                        }}
                    }};
                
                $totalCount = (Get-PnpDevice | Where-Object {{ {classFilter}{statusFilter} }}).Count
                
                $result = @{{
                    Categories = @($devices)
                    TotalDevices = $totalCount
                }} | ConvertTo-Json -Compress -Depth 10;
                
                Write-Output $result;
            ";

            // Same launch settings as GetSystemInformationAsync: hidden window, no profile, and
            // both streams redirected so the output can be parsed and the errors checked.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"{command}\"",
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

            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            
            await process.WaitForExitAsync().ConfigureAwait(false);

            // As above, any stderr text or a non-zero exit code fails the whole call.
            if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(error))
            {
                throw new InvalidOperationException($"PowerShell error: {error}");
            }

            var jsonDoc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(output);
            sw.Stop();

            SentryMonitoringService.TrackPerformance("ListConnectedDevices", sw.Elapsed, "General");

            // TotalDevices comes from the second Get-PnpDevice query, not from summing the
            // category counts.
            int totalDevices = jsonDoc?["TotalDevices"].GetInt32() ?? 0;
            // The Categories element is passed through unchanged, so the caller receives the
            // script's nested category and device structure as produced.
            var categories = jsonDoc?["Categories"];
            
            // The tuple is matched in order with the status first. "problem" with "bluetooth"
            // gives "devices with problems", and "all" with "usb" gives "USB devices". Any non-USB
            // type with the "all" filter falls to "connected devices".
            string deviceTypeLabel = (filterByStatus, deviceType) switch
            {
                ("problem", "usb") => "USB devices with problems",
                ("ok", "usb") => "working USB devices",
                (_, "usb") => "USB devices",
                ("problem", _) => "devices with problems",
                ("ok", _) => "working devices",
                _ => "connected devices"
            };
            
            // The message is built from the total and the chosen label, for example "Found 3
            // working USB devices across multiple categories."
            return JsonSerializer.Serialize(new
            {
                Success = true,
                DeviceType = deviceType,
                FilterByStatus = filterByStatus,
                TotalCount = totalDevices,
                Categories = categories,
                Message = $"Found {totalDevices} {deviceTypeLabel} across multiple categories.",
                ExecutionTimeMs = sw.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Device-listing failures are reported under their own operation name, separate from
            // the system-information ones.
            SentryMonitoringService.CaptureExecutorError("ListConnectedDevices", ex, "General");
            
            return JsonSerializer.Serialize(new { 
                Success = false, 
                Error = $"Failed to retrieve connected devices: {ex.Message}" 
            });
        }
    }
}

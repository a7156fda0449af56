using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ComponentModel;
using System.Text.Json;
using TroubleBuddy.Core.Logging;
using TroubleBuddy.Core.Monitoring;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Real troubleshooting functions that execute system commands
/// </summary>
public static partial class TroubleshootingFunctions
{
    #region Display Tools

    /// <summary>
    /// Runs a PowerShell script that walks System.Windows.Forms.Screen.AllScreens and emits one
    /// hashtable per screen. Each Id is DISPLAY followed by the screen's position in that array
    /// (DISPLAY0, DISPLAY1, ...), which is the form ChangeResolution parses back into an index. The
    /// compressed JSON the script prints is embedded unchanged under monitors, next to
    /// monitorCount. Any exception, including a failed process start or unparsable output, ends in
    /// the catch, which returns a failure object without executionTimeMs.
    /// </summary>
    [Description("Lists all connected monitors/displays with their current settings.")]
    public static async Task<string> ListMonitors()
    {
        // Started before the process launch, so executionTimeMs includes PowerShell start-up and
        // the Add-Type load, not only the screen query.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Use PowerShell to get monitor information
            var psCommand = @"
                Add-Type -AssemblyName System.Windows.Forms
                $monitors = @()
                $index = 0
                
                foreach ($screen in [System.Windows.Forms.Screen]::AllScreens) {
                    $monitors += @{
                        Id = ""DISPLAY$index""
                        Name = $screen.DeviceName
                        IsPrimary = $screen.Primary
                        Width = $screen.Bounds.Width
                        Height = $screen.Bounds.Height
                        Resolution = ""$($screen.Bounds.Width)x$($screen.Bounds.Height)""
                        BitsPerPixel = $screen.BitsPerPixel
                        WorkingArea = ""$($screen.WorkingArea.Width)x$($screen.WorkingArea.Height)""
                    }
                    $index++
                }
                
                $monitors | ConvertTo-Json -Compress
            ";

            // The script goes in ArgumentList as a single argument, so its double quotes (the
            // doubled quotes of the verbatim string) reach PowerShell as written, and the Id and
            // Resolution strings are expanded there.
            var processInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", psCommand },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            // A null return is turned into an exception so that the catch below reports it like
            // any other start failure.
            using var process = Process.Start(processInfo);
            if (process == null)
                throw new InvalidOperationException("Failed to start PowerShell process");

            // Both streams are read to the end before the wait, so the exit code read afterwards
            // belongs to a finished process and all of the script's output is already in hand.
            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            // Stopped before the JSON is parsed, so executionTimeMs measures only the process run.
            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("ListMonitors", stopwatch.Elapsed, "Display");

            // Piping an empty array to ConvertTo-Json prints nothing, so a machine that reports no
            // screens lands here just like a failed script. The error text is then whatever stderr
            // held, which may be empty.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Failed to list monitors: {error}",
                    executionTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            // Parse the JSON output
            var monitors = JsonSerializer.Deserialize<JsonElement>(output);
            // ConvertTo-Json writes a single pipeline item as a bare object, so one screen yields
            // {"Id":"DISPLAY0",...} and a count of 1, while two screens yield an array and
            // GetArrayLength gives 2. Output that is not JSON makes Deserialize throw, and the
            // catch reports it.
            var count = monitors.ValueKind == JsonValueKind.Array ? monitors.GetArrayLength() : 1;

            // The parsed JsonElement is serialized back as it is, so the screen fields keep the
            // names and value types PowerShell gave them.
            return JsonSerializer.Serialize(new
            {
                success = true,
                monitorCount = count,
                monitors = monitors,
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("ListMonitors", ex, "Display");

            // This payload carries only the exception message and no executionTimeMs;
            // CaptureExecutorError above receives the full exception.
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Failed to list monitors: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// Add-Type block of the display mode tools: user32's EnumDisplaySettings and
    /// ChangeDisplaySettingsEx with the DEVMODE they read and write. Its double quotes reach
    /// PowerShell because those scripts go through ArgumentList.
    /// </summary>
    private const string DisplaySettingsTypeScript = @"
                Add-Type @'
                using System;
                using System.Runtime.InteropServices;
                public class DisplaySettings {
                    [DllImport(""user32.dll"")]
                    public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

                    [DllImport(""user32.dll"")]
                    public static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, int flags, IntPtr lParam);

                    [StructLayout(LayoutKind.Sequential)]
                    public struct DEVMODE {
                        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                        public string dmDeviceName;
                        public short dmSpecVersion;
                        public short dmDriverVersion;
                        public short dmSize;
                        public short dmDriverExtra;
                        public int dmFields;
                        public int dmPositionX;
                        public int dmPositionY;
                        public int dmDisplayOrientation;
                        public int dmDisplayFixedOutput;
                        public short dmColor;
                        public short dmDuplex;
                        public short dmYResolution;
                        public short dmTTOption;
                        public short dmCollate;
                        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                        public string dmFormName;
                        public short dmLogPixels;
                        public int dmBitsPerPel;
                        public int dmPelsWidth;
                        public int dmPelsHeight;
                        public int dmDisplayFlags;
                        public int dmDisplayFrequency;
                    }
                }
'@
";

    /// <summary>
    /// Lists display modes by calling EnumDisplaySettings with mode numbers 0, 1, 2 and so on until
    /// it returns false, keeping only modes whose width and height are both positive. The call
    /// passes a null device name, which Win32 reads as the current display device; monitorId only
    /// appears in the returned JSON. Sort-Object -Unique on Width, Height and RefreshRate drops
    /// entries that differ only in BitsPerPixel, so 1920x1080 at 60 Hz reported at 32 and at 16
    /// bits leaves one entry.
    /// </summary>
    [Description("Gets available display modes/resolutions for a specific monitor.")]
    public static async Task<string> GetAvailableDisplayModes(string monitorId)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The type block is prepended so that [DisplaySettings] and its DEVMODE are compiled
            // before the loop uses them. dmSize is set from Marshal.SizeOf because
            // EnumDisplaySettings reads it to learn the size of the structure the caller passed.
            var psCommand = DisplaySettingsTypeScript + @"
                
                $modes = @()
                $modeNum = 0
                $devMode = New-Object DisplaySettings+DEVMODE
                $devMode.dmSize = [Runtime.InteropServices.Marshal]::SizeOf($devMode)
                
                while ([DisplaySettings]::EnumDisplaySettings($null, $modeNum, [ref]$devMode)) {
                    if ($devMode.dmPelsWidth -gt 0 -and $devMode.dmPelsHeight -gt 0) {
                        $modes += @{
                            Width = $devMode.dmPelsWidth
                            Height = $devMode.dmPelsHeight
                            RefreshRate = $devMode.dmDisplayFrequency
                            BitsPerPixel = $devMode.dmBitsPerPel
                        }
                    }
                    $modeNum++
                }
                
                # Remove duplicates and sort
                $uniqueModes = $modes | Sort-Object -Property Width, Height, RefreshRate -Unique
                $uniqueModes | ConvertTo-Json -Compress
            ";

            var processInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", psCommand },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(processInfo);
            if (process == null)
                throw new InvalidOperationException("Failed to start PowerShell process");

            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("GetAvailableDisplayModes", stopwatch.Elapsed, "Display");

            // An empty mode list also prints nothing, so it is reported here as a failure with
            // stderr as the error text.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    monitorId = monitorId,
                    error = $"Failed to get display modes: {error}",
                    executionTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            // Output that is not valid JSON throws here; the catch turns it into a failure object
            // that carries monitorId but no executionTimeMs.
            var modes = JsonSerializer.Deserialize<JsonElement>(output);
            // A single mode serializes as a bare object, so a non-array counts as one.
            var count = modes.ValueKind == JsonValueKind.Array ? modes.GetArrayLength() : 1;

            // availableModes is the count after the script removed duplicates, not the number of
            // EnumDisplaySettings calls.
            return JsonSerializer.Serialize(new
            {
                success = true,
                monitorId = monitorId,
                availableModes = count,
                modes = modes,
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("GetAvailableDisplayModes", ex, "Display");

            return JsonSerializer.Serialize(new
            {
                success = false,
                monitorId = monitorId,
                error = $"Failed to get display modes: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// Changes one monitor's resolution and refresh rate. In order, it refuses test, Docker and WSL
    /// runs, turns monitorId into a screen index, runs a PowerShell script that reads the screen's
    /// current mode, overwrites width, height and frequency and applies the result, and finally
    /// maps the returned DISP_CHANGE code to a result object. The work lambda and the error lambda
    /// are passed to ErrorHandling.ExecuteWithHandlingAsync. The error lambda builds the failure
    /// JSON from an exception and records it with both CaptureExecutorError and Logger.Error.
    /// </summary>
    [Description("Changes the resolution of a monitor. Provide monitorId, width, height, and refreshRate.")]
    public static async Task<string> ChangeResolution(string monitorId, int width, int height, int refreshRate)
    {
        // Shared by both lambdas. The environment refusal reports the elapsed time without
        // stopping the stopwatch.
        var stopwatch = Stopwatch.StartNew();

        return await ErrorHandling.ExecuteWithHandlingAsync(async () =>
        {
            // Check if running in test/Docker mode or WSL environment
            var env = Configuration.AppConfiguration.GetEnvironment();
            // When IsWSL is set, the WSL message is used even if test mode or Docker is also set;
            // otherwise the test/Docker message is used. No process is started on this path.
            if (env.IsTestMode || env.IsDocker || env.IsWSL)
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = env.IsWSL 
                        ? "Display settings cannot be modified when running in WSL2 environment. This operation requires Windows host access."
                        : "Display settings cannot be modified when running in test/Docker mode. This operation requires Windows host access.",
                    monitorId,
                    requestedResolution = $"{width}x{height} @ {refreshRate}Hz",
                    isTestMode = env.IsTestMode,
                    isDocker = env.IsDocker,
                    isWSL = env.IsWSL,
                    executionTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            // ListMonitors names each monitor DISPLAY<index>, its index in Screen.AllScreens.
            if (!monitorId.StartsWith("DISPLAY", StringComparison.OrdinalIgnoreCase)
                || !uint.TryParse(monitorId.AsSpan("DISPLAY".Length), out var monitorIndex))
                throw new ArgumentException($"Unknown monitorId '{monitorId}'. Use an Id from ListMonitors, such as DISPLAY0.");

            // The current mode is read first (ENUM_CURRENT_SETTINGS, -1) so that only width, height
            // and frequency change (dmFields); CDS_UPDATEREGISTRY (1) keeps the mode after sign-out.
            // The C# block comes before System.Windows.Forms so that even a machine without it
            // compiles the block. An index past the last screen is refused: a null device name
            // would change the primary display.
            var psCommand = "$ErrorActionPreference = 'Stop'" + DisplaySettingsTypeScript + @"
                Add-Type -AssemblyName System.Windows.Forms

                $screen = [System.Windows.Forms.Screen]::AllScreens[[int]$env:TB_MONITOR_INDEX]
                if (-not $screen) { throw ""No monitor DISPLAY$env:TB_MONITOR_INDEX is connected."" }

                $devMode = New-Object DisplaySettings+DEVMODE
                $devMode.dmSize = [Runtime.InteropServices.Marshal]::SizeOf($devMode)
                if (-not [DisplaySettings]::EnumDisplaySettings($screen.DeviceName, -1, [ref]$devMode)) {
                    throw ""Could not read the current mode of $($screen.DeviceName).""
                }
                $previous = ""$($devMode.dmPelsWidth)x$($devMode.dmPelsHeight) @ $($devMode.dmDisplayFrequency)Hz""

                $devMode.dmPelsWidth = [int]$env:TB_WIDTH
                $devMode.dmPelsHeight = [int]$env:TB_HEIGHT
                $devMode.dmDisplayFrequency = [int]$env:TB_REFRESH
                $devMode.dmFields = 0x80000 -bor 0x100000 -bor 0x400000

                $code = [DisplaySettings]::ChangeDisplaySettingsEx($screen.DeviceName, [ref]$devMode, [IntPtr]::Zero, 1, [IntPtr]::Zero)
                @{ DeviceName = $screen.DeviceName; PreviousResolution = $previous; Code = $code } | ConvertTo-Json -Compress
            ";

            // The script text is fixed. The monitor index and the three mode values reach it only
            // through the TB_* environment variables set below, which the script casts with [int].
            // The 'Stop' prefix turns cmdlet errors, such as a failed Add-Type, into terminating
            // errors. Those errors and the script's own throws end PowerShell with a nonzero exit
            // code, which the check below reports with the stderr text. For example, a request for
            // DISPLAY3 when three screens exist yields "No monitor DISPLAY3 is connected."
            var processInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", psCommand },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Values are passed as decimal strings. For example, DISPLAY1 at 1920x1080 and 60 Hz
            // sets TB_MONITOR_INDEX=1, TB_WIDTH=1920, TB_HEIGHT=1080 and TB_REFRESH=60. The child
            // also inherits the rest of this process's environment.
            processInfo.Environment["TB_MONITOR_INDEX"] = monitorIndex.ToString();
            processInfo.Environment["TB_WIDTH"] = width.ToString();
            processInfo.Environment["TB_HEIGHT"] = height.ToString();
            processInfo.Environment["TB_REFRESH"] = refreshRate.ToString();

            using var process = Process.Start(processInfo);
            if (process == null)
                throw new InvalidOperationException("Failed to start PowerShell process");

            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("ChangeResolution", stopwatch.Elapsed, "Display");

            // A nonzero exit covers the script's own throws (no such screen, current mode
            // unreadable) as well as start-up failures. Windows refusing the mode is not among
            // them: the script still exits normally and reports the refusal through Code.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Failed to change resolution: {error}",
                    monitorId,
                    requestedResolution = $"{width}x{height} @ {refreshRate}Hz",
                    executionTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            // The script prints one object with DeviceName, PreviousResolution and Code. A missing
            // property makes GetProperty throw, which sends the call to the error lambda. The
            // document stays open until the method returns, so the GetProperty calls in the result
            // object below remain valid.
            using var doc = JsonDocument.Parse(output);
            // Code is the return value of ChangeDisplaySettingsEx. The switch below maps the known
            // DISP_CHANGE values to their names and keeps any other number as it is, so -7 would
            // become "DISP_CHANGE code -7".
            var code = doc.RootElement.GetProperty("Code").GetInt32();
            // DISP_CHANGE_RESTART (1) means the mode is stored but takes effect after a restart.
            var codeName = code switch
            {
                0 => "DISP_CHANGE_SUCCESSFUL",
                1 => "DISP_CHANGE_RESTART",
                -1 => "DISP_CHANGE_FAILED",
                -2 => "DISP_CHANGE_BADMODE",
                -3 => "DISP_CHANGE_NOTUPDATED",
                -4 => "DISP_CHANGE_BADFLAGS",
                -5 => "DISP_CHANGE_BADPARAM",
                -6 => "DISP_CHANGE_BADDUALVIEW",
                _ => $"DISP_CHANGE code {code}"
            };

            // Success covers both an applied mode (0) and a mode stored until restart (1). For a
            // refused mode, such as code -2, success and restartRequired are false and the message
            // ends with ": DISP_CHANGE_BADMODE."; previousResolution still names the mode that was
            // read before the attempt.
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                success = code is 0 or 1,
                message = code switch
                {
                    0 => $"Resolution of {monitorId} changed to {width}x{height} @ {refreshRate}Hz.",
                    1 => $"Resolution of {monitorId} set to {width}x{height} @ {refreshRate}Hz; restart the computer for it to take effect.",
                    _ => $"Windows did not change the resolution of {monitorId} to {width}x{height} @ {refreshRate}Hz: {codeName}."
                },
                restartRequired = code == 1,
                result = codeName,
                monitorId,
                deviceName = doc.RootElement.GetProperty("DeviceName").GetString(),
                previousResolution = doc.RootElement.GetProperty("PreviousResolution").GetString(),
                requestedResolution = $"{width}x{height} @ {refreshRate}Hz",
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        },
        ex =>
        {
            // Stop has no further effect if the stopwatch was already stopped after the process
            // finished, so the time measured then is the one reported.
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("ChangeResolution", ex, "Display");
            // Unlike the methods that use their own try/catch, the ErrorHandling-based methods
            // also write the exception to Logger.
            Logger.Error($"Error in ChangeResolution: {ex.Message}", ex);
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                success = false,
                error = $"An error occurred while trying to change resolution: {ex.Message}",
                monitorId,
                requestedResolution = $"{width}x{height} @ {refreshRate}Hz",
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        });
    }

    /// <summary>
    /// Sets brightness through WMI, calling WmiSetBrightness on every WmiMonitorBrightnessMethods
    /// instance found. The requested level is clamped first, so 150 becomes 100 and -5 becomes 0;
    /// the clamped value is what the script receives and what the result reports. The braces in the
    /// script are doubled because it is an interpolated verbatim string. Known "not available"
    /// errors return a fixed explanation; any other failure is thrown and ends in the catch.
    /// </summary>
    [Description("Sets the screen brightness level. Provide brightnessLevel (0-100).")]
    public static async Task<string> SetBrightness(int brightnessLevel)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Validate brightness level
            brightnessLevel = Math.Clamp(brightnessLevel, 0, 100);

            // Use PowerShell to set brightness via WMI
            var psCommand = $@"
                $brightness = {brightnessLevel};
                $ErrorActionPreference = 'Stop';
                
                # Get WMI monitor brightness methods
                $monitors = Get-WmiObject -Namespace root/WMI -Class WmiMonitorBrightnessMethods;
                
                if ($monitors) {{
                    foreach ($monitor in $monitors) {{
                        $monitor.WmiSetBrightness(1, $brightness);
                    }}
                    Write-Output 'Success';
                }} else {{
                    Write-Error 'No brightness control available';
                }}
            ";

            // The script travels inside one double-quoted Arguments string, and any double quote
            // inside it is prefixed with PowerShell's backtick escape.
            var processInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"{psCommand.Replace("\"", "`\"")}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(processInfo);
            if (process == null)
                throw new InvalidOperationException("Failed to start PowerShell process");

            // stderr is collected because any text in it counts as a failure below, even when the
            // exit code is 0.
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("SetBrightness", stopwatch.Elapsed, "Display");

            // The three phrases matched below cover the script's own Write-Error when no instance
            // exists, plus WMI errors for a missing namespace or denied access. Those cases return
            // the "not available" object, which has no executionTimeMs.
            if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(error))
            {
                // Brightness control may not be available (no laptop display, desktop with external monitors, etc.)
                if (error.Contains("No brightness control available") ||
                    error.Contains("Invalid namespace") ||
                    error.Contains("Access is denied"))
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        error = "Brightness control is not available. This feature typically only works on laptops with integrated displays.",
                        requestedLevel = brightnessLevel,
                        suggestion = "Use physical monitor controls or manufacturer software for external displays."
                    });
                }

                // Thrown inside the try, so the catch below records it with CaptureExecutorError
                // and returns the generic failure object with its own suggestion.
                throw new InvalidOperationException($"PowerShell error: {error}");
            }

            return JsonSerializer.Serialize(new
            {
                success = true,
                brightnessLevel,
                message = $"Screen brightness set to {brightnessLevel}%.",
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("SetBrightness", ex, "Display");

            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Failed to set brightness: {ex.Message}",
                suggestion = "Ensure you're using a laptop with integrated display. External monitors require physical controls."
            });
        }
    }

    /// <summary>
    /// Reads CurrentBrightness from WMI's WmiMonitorBrightness and expects the script to print a
    /// single integer. If there is more than one instance, PowerShell prints one value per line,
    /// the parse below fails, and the catch reports "Failed to parse brightness level".
    /// </summary>
    [Description("Gets the current screen brightness level.")]
    public static async Task<string> GetBrightness()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var psCommand = @"
                $ErrorActionPreference = 'Stop';
                
                # Get current brightness
                $brightness = Get-WmiObject -Namespace root/WMI -Class WmiMonitorBrightness;
                
                if ($brightness) {
                    $currentLevel = $brightness.CurrentBrightness;
                    Write-Output $currentLevel;
                } else {
                    Write-Error 'No brightness control available';
                }
            ";

            // The script contains no double quotes, so wrapping it in a double-quoted Arguments
            // string needs no escaping.
            var processInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"{psCommand}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(processInfo);
            if (process == null)
                throw new InvalidOperationException("Failed to start PowerShell process");

            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("GetBrightness", stopwatch.Elapsed, "Display");

            // Every failure returns the same fixed "not available" text, whatever stderr said; the
            // stderr content is not passed on.
            if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(error))
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    error = "Brightness control is not available. This feature typically only works on laptops with integrated displays."
                });
            }

            // Parse the output
            if (int.TryParse(output.Trim(), out var currentBrightness))
            {
                // The printed value was trimmed before parsing, so the newline that Write-Output
                // adds does not block the parse; "70" followed by a line break gives 70.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    brightnessLevel = currentBrightness,
                    message = $"Current screen brightness is {currentBrightness}%.",
                    executionTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            throw new InvalidOperationException("Failed to parse brightness level");
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("GetBrightness", ex, "Display");

            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Failed to get brightness: {ex.Message}"
            });
        }
    }

    #endregion

    #region Hardware Tools

    /// <summary>
    /// Runs systeminfo through cmd.exe and returns its text in two forms: a key/value map built
    /// from the first 30 non-empty lines, and rawOutput. The map is the same for both values of
    /// detailed. Only rawOutput changes: it holds the whole output when detailed is true, or those
    /// first 30 lines joined with \n when it is false. The work runs inside
    /// ErrorHandling.ExecuteWithHandlingAsync, whose error lambda logs the exception and returns a
    /// failure object.
    /// </summary>
    [Description("Displays system information. Set detailed=true for comprehensive info (OS, hardware, uptime, BIOS), or detailed=false for quick specs (OS, CPU, RAM).")]
    public static async Task<string> GetSystemInformation(bool detailed = true)
    {
        var stopwatch = Stopwatch.StartNew();

        return await ErrorHandling.ExecuteWithHandlingAsync(async () =>
        {
            // Run systeminfo through cmd to get system info
            var processInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c systeminfo",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(processInfo);
            if (process == null)
                throw new InvalidOperationException("Failed to start process");

            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("GetSystemInformation", stopwatch.Elapsed, "SystemUtility");

            // A nonzero exit is logged and reported together with the raw stderr text, and no
            // parsing is attempted.
            if (process.ExitCode != 0)
            {
                Logger.Error($"systeminfo command failed with exit code {process.ExitCode}. Error: {error}");
                return System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"systeminfo command failed with exit code {process.ExitCode}",
                    stderr = error,
                    executionTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            // Parse key system information from output
            var lines = output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // The output was split on Environment.NewLine with empty entries dropped, so the
            // 30-line window below counts only non-empty lines.
            var systemInfo = new System.Collections.Generic.Dictionary<string, string>();

            // Only the first 30 lines feed the map; any later lines appear only in rawOutput when
            // detailed is true.
            foreach (var line in lines.Take(30))
            {
                // Splitting with a count of 2 cuts only at the first colon, so a line "Key: a:b"
                // gives the key "Key" and the value "a:b". Lines without a colon are skipped, and
                // a repeated key keeps the value from its last line.
                var parts = line.Split(':', 2);
                if (parts.Length == 2)
                {
                    systemInfo[parts[0].Trim()] = parts[1].Trim();
                }
            }

            // When detailed is false and there are no non-empty lines, Aggregate on the empty
            // sequence throws InvalidOperationException, which goes to the error lambda.
            var result = new
            {
                success = true,
                systemInformation = systemInfo,
                rawOutput = detailed ? output : lines.Take(30).Aggregate((a, b) => a + "\n" + b),
                executionTimeMs = stopwatch.ElapsedMilliseconds
            };

            return System.Text.Json.JsonSerializer.Serialize(result);
        },
        ex =>
        {
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("GetSystemInformation", ex, "SystemUtility");
            Logger.Error($"Error in GetSystemInformation: {ex.Message}", ex);
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                success = false,
                error = $"An error occurred while trying to retrieve system information: {ex.Message}",
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        });
    }

    #endregion

    #region Device Discovery Tools

    /// <summary>
    /// Runs Get-PnpDevice with a Where-Object filter built from the two arguments and returns the
    /// selected fields as JSON. deviceType "usb" matches classes containing USB and does not add
    /// the Present test; any other value, not only "all", keeps devices whose Present is true.
    /// filterByStatus "ok" or "problem" appends an -and clause on Status, and any other value adds
    /// none. For example, usb with problem gives $_.Class -like '*USB*' -and $_.Status -ne 'OK'.
    /// ToLowerInvariant makes the matching case-insensitive, and a null argument throws there and
    /// reaches the error lambda.
    /// </summary>
    [Description("Discovers and lists connected devices. Filter by deviceType ('all', 'usb') and/or filterByStatus ('all', 'ok', 'problem').")]
    public static async Task<string> ListConnectedDevices(string deviceType = "all", string filterByStatus = "all")
    {
        var stopwatch = Stopwatch.StartNew();

        return await ErrorHandling.ExecuteWithHandlingAsync(async () =>
        {
            // Build PowerShell command based on filters
            var psFilter = deviceType.ToLowerInvariant() switch
            {
                "usb" => "$_.Class -like '*USB*'",
                _ => "$_.Present -eq $true" // 'all' - show all present devices
            };

            var statusFilter = filterByStatus.ToLowerInvariant() switch
            {
                "ok" => " -and $_.Status -eq 'OK'",
                "problem" => " -and $_.Status -ne 'OK'",
                _ => "" // 'all' - no additional filter
            };

            // PowerShell to list devices with details
            var psCommand = $@"
                Get-PnpDevice | Where-Object {{{psFilter}{statusFilter}}} | Select-Object Status, Class, FriendlyName, InstanceId | Sort-Object Class, FriendlyName | ConvertTo-Json
            ";

            // In the interpolated script, {{{ and }}} produce one literal brace on each side of
            // the inserted filter, so Where-Object receives the combined condition as its script
            // block.
            var processInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"{psCommand.Replace("\"", "`\"")}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(processInfo);
            if (process == null)
                throw new InvalidOperationException("Failed to start PowerShell process");

            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("ListConnectedDevices", stopwatch.Elapsed, "Device");

            // When no device matches, the output is empty; that is an empty list, not a failure.
            if (process.ExitCode != 0)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Failed to list devices: {error}",
                    filters = new { deviceType, filterByStatus },
                    executionTimeMs = stopwatch.ElapsedMilliseconds
                });
            }

            // Parse JSON and count devices
            var devices = JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(output) ? "[]" : output);
            // ConvertTo-Json writes a single matching device as a bare object, which is counted as
            // 1; empty output was replaced by "[]" above, which gives 0.
            var count = devices.ValueKind == JsonValueKind.Array ? devices.GetArrayLength() : 1;

            // filters echoes the arguments exactly as given, before lowercasing, because only the
            // switch expressions used the lowercased copies.
            return JsonSerializer.Serialize(new
            {
                success = true,
                filters = new { deviceType, filterByStatus },
                totalDevices = count,
                devices = devices,
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        },
        ex =>
        {
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("ListConnectedDevices", ex, "Device");
            Logger.Error($"Error in ListConnectedDevices: {ex.Message}", ex);
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"An error occurred while trying to list connected devices: {ex.Message}",
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        });
    }

    #endregion

    #region Network Tools

    [Description("Diagnoses network connectivity issues. Returns connection status and suggested actions.")]
    public static async Task<string> DiagnoseNetwork()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var diagnostics = new System.Collections.Generic.Dictionary<string, string>();

            // Test internet connectivity by pinging well-known DNS servers. TROUBLEBUDDY_PING_HOSTS
            // (comma-separated) and TROUBLEBUDDY_DNS_TEST_HOST replace the hosts, e.g. with
            // 127.0.0.1 and localhost so a run need not leave the machine.
            var pingHosts = Environment.GetEnvironmentVariable("TROUBLEBUDDY_PING_HOSTS");
            var dnsTestHost = Environment.GetEnvironmentVariable("TROUBLEBUDDY_DNS_TEST_HOST");
            string[] hosts = string.IsNullOrWhiteSpace(pingHosts)
                ? ["8.8.8.8", "1.1.1.1"]
                : pingHosts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var host in hosts)
            {
                // Each host has its own try, so a host that throws, such as a name that cannot be
                // resolved, is recorded as ERROR and the loop moves on.
                try
                {
                    using var ping = new System.Net.NetworkInformation.Ping();
                    // The timeout is 3000 ms per host, and hosts run one after another, so the
                    // pings can take about 6 s at worst with the two default hosts.
                    var reply = await ping.SendPingAsync(host, 3000);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        diagnostics[$"ping_{host}"] = $"SUCCESS - Reply from {host} in {reply.RoundtripTime}ms";
                    }
                    else
                    {
                        // A reply that is not a success records the IPStatus name, for example
                        // TimedOut.
                        diagnostics[$"ping_{host}"] = $"FAILED - {reply.Status}";
                    }
                }
                catch
                {
                    diagnostics[$"ping_{host}"] = "ERROR - Unable to ping";
                }
            }

            // Test DNS resolution
            try
            {
                // The result reports only how many addresses came back; an exception of any kind,
                // including an unknown host, is recorded as FAILED.
                var dnsResult = await System.Net.Dns.GetHostAddressesAsync(
                    string.IsNullOrWhiteSpace(dnsTestHost) ? "google.com" : dnsTestHost);
                diagnostics["dns_resolution"] = $"SUCCESS - Resolved to {dnsResult.Length} addresses";
            }
            catch
            {
                diagnostics["dns_resolution"] = "FAILED - Unable to resolve DNS";
            }

            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("DiagnoseNetwork", stopwatch.Elapsed, "Network");

            // Determine connection status and suggestions
            var successfulPings = diagnostics.Count(kv => kv.Key.StartsWith("ping_") && kv.Value.Contains("SUCCESS"));
            // One of the two DNS branches above sets dns_resolution on every run, so this lookup
            // cannot miss. The ping count looks for SUCCESS in the value, and the ERROR and FAILED
            // texts never contain it.
            var isConnected = successfulPings >= 1 && diagnostics["dns_resolution"].Contains("SUCCESS");

            string suggestedActions = isConnected
                ? "Network connectivity is working properly. If you're experiencing issues, try restarting your router."
                : "Network connectivity issues detected. Check your cable/WiFi connection and network adapter settings.";

            return JsonSerializer.Serialize(new
            {
                success = isConnected,
                diagnostics = diagnostics,
                suggestedActions = suggestedActions,
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("DiagnoseNetwork", ex, "Network");

            // Ping and DNS failures are caught earlier, so only exceptions from the remaining code
            // reach this catch.
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Network diagnostic failed: {ex.Message}",
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
    }

    /// <summary>
    /// Runs a sequence of external commands that depends on mode, in this order: a DNS flush for
    /// repair and both, Winsock and TCP/IP resets for full and both, an IP release and renew for
    /// all three valid modes, and an adapter disable/enable for repair and both. Each step has its
    /// own try, so a failing step adds to errors and the later steps still run; each completed step
    /// adds a fixed text to actions. An unknown mode runs no step and yields success false with the
    /// invalid-mode message.
    /// </summary>
    [Description("Resets or repairs network connectivity. Mode: 'full' (reset TCP/IP stack, requires restart), 'repair' (quick fix with DNS flush and adapter restart), 'both' (full reset + repair).")]
    public static async Task<string> ResetNetwork(string mode = "repair")
    {
        var stopwatch = Stopwatch.StartNew();
        // Lowercased once so that every comparison below also matches input such as "Full" or
        // "BOTH". A null mode throws here, outside both try blocks, and faults the returned task.
        mode = mode.ToLowerInvariant();

        // Determine if running elevated at start for consistent tracking
        bool isElevated = false;
        // The elevation result is used only when an UnauthorizedAccessException reaches the
        // handler below; any failure during the check leaves it false.
        try
        {
            // WindowsIdentity works only on Windows, so on other systems the value stays false.
            if (OperatingSystem.IsWindows())
            {
                using var identity = WindowsIdentity.GetCurrent();
                isElevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch
        {
            isElevated = false;
        }

        try
        {
            var actions = new System.Collections.Generic.List<string>();
            var errors = new System.Collections.Generic.List<string>();

            // Always perform DNS flush as part of repair
            if (mode is "repair" or "both")
            {
                try
                {
                    var ipconfigDns = new ProcessStartInfo
                    {
                        FileName = "ipconfig",
                        Arguments = "/flushdns",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using var dnsProcess = Process.Start(ipconfigDns);
                    if (dnsProcess != null)
                    {
                        // Both pipes are read to the end while the command runs, so a long output
                        // cannot fill a pipe and block its exit.
                        await Task.WhenAll(dnsProcess.StandardOutput.ReadToEndAsync(), dnsProcess.StandardError.ReadToEndAsync()).ConfigureAwait(false);
                        await dnsProcess.WaitForExitAsync().ConfigureAwait(false);
                        // A nonzero exit adds nothing to actions or errors, so a failed flush
                        // leaves no trace in the result.
                        if (dnsProcess.ExitCode == 0)
                        {
                            actions.Add("DNS cache flushed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"DNS flush failed: {ex.Message}");
                }
            }

            // Perform full reset (winsock + tcpip)
            if (mode is "full" or "both")
            {
                try
                {
                    // Reset Winsock
                    var winsockReset = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "winsock reset",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        Verb = "runas"
                    };
                    using var winsockProcess = Process.Start(winsockReset);
                    if (winsockProcess != null)
                    {
                        // The stderr read is started before stdout is awaited, so both pipes drain
                        // while netsh runs. Its text is awaited only when the exit code is
                        // nonzero, and then it becomes the error entry.
                        var winsockErrorRead = winsockProcess.StandardError.ReadToEndAsync();
                        await winsockProcess.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                        await winsockProcess.WaitForExitAsync().ConfigureAwait(false);
                        if (winsockProcess.ExitCode == 0)
                        {
                            actions.Add("Winsock reset");
                        }
                        else
                        {
                            var winsockError = await winsockErrorRead.ConfigureAwait(false);
                            errors.Add($"Winsock reset failed: {winsockError}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"Winsock reset error: {ex.Message}");
                }

                try
                {
                    // Reset TCP/IP
                    var tcpReset = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "int ip reset",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        Verb = "runas"
                    };
                    using var tcpProcess = Process.Start(tcpReset);
                    if (tcpProcess != null)
                    {
                        // Same pipe handling as the Winsock step; only the exit code decides which
                        // list receives an entry.
                        var tcpErrorRead = tcpProcess.StandardError.ReadToEndAsync();
                        await tcpProcess.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                        await tcpProcess.WaitForExitAsync().ConfigureAwait(false);
                        if (tcpProcess.ExitCode == 0)
                        {
                            actions.Add("TCP/IP stack reset");
                        }
                        else
                        {
                            var tcpError = await tcpErrorRead.ConfigureAwait(false);
                            errors.Add($"TCP/IP reset failed: {tcpError}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"TCP/IP reset error: {ex.Message}");
                }
            }

            // Release and renew the IP address in each valid mode; an unknown mode runs no step.
            if (mode is "full" or "repair" or "both")
            {
                try
                {
                    var releaseIp = new ProcessStartInfo
                    {
                        FileName = "ipconfig",
                        Arguments = "/release",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    // The release adds no entry of its own. Only a zero exit from the renew adds
                    // "IP address renewed", and an exception in either command adds a single "IP
                    // renewal error" entry.
                    using var releaseProcess = Process.Start(releaseIp);
                    if (releaseProcess != null)
                    {
                        await Task.WhenAll(releaseProcess.StandardOutput.ReadToEndAsync(), releaseProcess.StandardError.ReadToEndAsync()).ConfigureAwait(false);
                        await releaseProcess.WaitForExitAsync().ConfigureAwait(false);
                    }

                    await Task.Delay(500).ConfigureAwait(false); // Brief pause between release and renew

                    var renewIp = new ProcessStartInfo
                    {
                        FileName = "ipconfig",
                        Arguments = "/renew",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using var renewProcess = Process.Start(renewIp);
                    if (renewProcess != null)
                    {
                        await Task.WhenAll(renewProcess.StandardOutput.ReadToEndAsync(), renewProcess.StandardError.ReadToEndAsync()).ConfigureAwait(false);
                        await renewProcess.WaitForExitAsync().ConfigureAwait(false);
                        if (renewProcess.ExitCode == 0)
                        {
                            actions.Add("IP address renewed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"IP renewal error: {ex.Message}");
                }
            }

            // Restart network connections
            if (mode == "repair" || mode == "both")
            {
                try
                {
                    // For each adapter whose Status is Up, the script disables it, waits 500 ms
                    // and enables it again; adapters that are already down are left alone. The
                    // adapters are cycled one after another, not all at once.
                    var restartAdapter = @"
                        Get-NetAdapter | Where-Object {$_.Status -eq 'Up'} | ForEach-Object {
                            Disable-NetAdapter -Name $_.Name -Confirm:$false
                            Start-Sleep -Milliseconds 500
                            Enable-NetAdapter -Name $_.Name -Confirm:$false
                        }
                    ";
                    // The script has no double quotes, so it fits unchanged inside the
                    // double-quoted Arguments string.
                    var restartProcessInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -NonInteractive -Command \"{restartAdapter}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using var restartProcess = Process.Start(restartProcessInfo);
                    if (restartProcess != null)
                    {
                        var adapterErrorRead = restartProcess.StandardError.ReadToEndAsync();
                        await restartProcess.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                        await restartProcess.WaitForExitAsync().ConfigureAwait(false);
                        if (restartProcess.ExitCode == 0)
                        {
                            actions.Add("Network adapters restarted");
                        }
                        else
                        {
                            var adapterError = await adapterErrorRead.ConfigureAwait(false);
                            // stderr is recorded only when it has text, so a nonzero exit with
                            // empty stderr leaves neither an action nor an error.
                            if (!string.IsNullOrWhiteSpace(adapterError))
                            {
                                errors.Add($"Adapter restart: {adapterError}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"Adapter restart failed: {ex.Message}");
                }
            }

            stopwatch.Stop();

            // Track performance
            SentryMonitoringService.TrackPerformance("ResetNetwork", stopwatch.Elapsed, "Network");

            // Success means at least one action completed, even if other steps recorded errors;
            // full and both also need the Winsock and TCP/IP resets that their messages report.
            var isSuccessful = actions.Count > 0 && (mode == "repair" || (actions.Contains("Winsock reset") && actions.Contains("TCP/IP stack reset")));
            // requiresRestart depends only on mode, so it is true for full and both even when
            // their resets failed.
            var requiresRestart = mode is "full" or "both";

            // Arms are tried in order, so isSuccessful picks each mode's success or failure text.
            // For example, in full mode, a Winsock reset that succeeds, a TCP/IP reset that fails
            // and a renewed IP give two actions but no success, so the "encountered issues" text
            // is used. A repair where only the DNS flush worked gives "Applied 1 repair
            // action(s)."
            var message = mode switch
            {
                "full" when !isSuccessful => "Network reset encountered issues. Some operations may require administrator privileges.",
                "full" => "Network stack reset completed. You may need to restart your computer for all changes to take effect.",
                "repair" when isSuccessful => $"Network repair completed. Applied {actions.Count} repair action(s).",
                "repair" => "Network repair encountered issues.",
                "both" when isSuccessful => "Full network reset and repair completed. Restart your computer for all changes to take effect.",
                "both" => "Network reset/repair encountered issues.",
                _ => "Invalid mode specified. Use 'full', 'repair', or 'both'."
            };

            // errors is sent as null rather than as an empty list when no step failed.
            return JsonSerializer.Serialize(new
            {
                success = isSuccessful,
                mode = mode,
                message = message,
                actions = actions,
                errors = errors.Count > 0 ? errors : null,
                requiresRestart = requiresRestart,
                executionTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
        catch (UnauthorizedAccessException ex)
        {
            // Each step catches its own exceptions, so only exceptions from the code outside those
            // blocks can land here. The handler reports the elevation state captured at the start
            // and tags the error as access_denied.
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.TrackElevationStatus(isElevated, "ResetNetwork", true);
            SentryMonitoringService.CaptureExecutorError("ResetNetwork", ex, "Network", new()
            {
                ["error"] = "access_denied"
            });

            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "Access denied. Administrator privileges required to reset network stack.",
                requiresElevation = true
            });
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Track the error with monitoring
            SentryMonitoringService.CaptureExecutorError("ResetNetwork", ex, "Network");

            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"Network reset failed: {ex.Message}"
            });
        }
    }

    #endregion

    #region System Tools

    /// <summary>
    /// Waits 40 ms, then checks whether the current Windows identity is in the Administrators role,
    /// reports the answer to TrackElevationStatus and returns isElevated with a message. The result
    /// has no success field and no executionTimeMs. On systems other than Windows, or when the
    /// check throws, the answer is false.
    /// </summary>
    [Description("Checks if the application is running with administrator privileges.")]
    public static async Task<string> CheckElevation()
    {
        // Add a small delay
        await Task.Delay(40).ConfigureAwait(false);

        // Determine if running elevated
        bool isElevated;
        try
        {
            isElevated = false;
            if (OperatingSystem.IsWindows())
            {
                using var identity = WindowsIdentity.GetCurrent();
                isElevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch
        {
            isElevated = false;
        }

        // Track elevation status
        SentryMonitoringService.TrackElevationStatus(isElevated, "CheckElevation");

        return JsonSerializer.Serialize(new
        {
            isElevated = isElevated,
            message = isElevated
                ? "Running with administrator privileges."
                : "Limited permissions detected."
        });
    }

    #endregion
}

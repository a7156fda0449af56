using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TroubleBuddy.Core.Agents;

/// <summary>
/// Represents a request for user approval before executing a destructive function.
/// This class bridges the Microsoft.Extensions.AI function approval pattern 
/// with TroubleBuddy's executor architecture.
/// </summary>
public sealed class FunctionApprovalRequest
{
    /// <summary>
    /// Unique identifier for this approval request.
    /// </summary>
    public required string CallId { get; init; }
    
    /// <summary>
    /// Name of the function being requested for execution.
    /// </summary>
    public required string FunctionName { get; init; }
    
    /// <summary>
    /// Human-readable description of what the function does.
    /// </summary>
    public required string FunctionDescription { get; init; }
    
    /// <summary>
    /// Parameters that will be passed to the function (for display purposes).
    /// </summary>
    public required IDictionary<string, object?> Arguments { get; init; }
    
    /// <summary>
    /// Formatted string representation of the arguments for easy display.
    /// </summary>
    public string ArgumentsSummary
    {
        get
        {
            // An empty dictionary gets a placeholder, so the approval prompt never shows a blank
            // argument line.
            if (Arguments.Count == 0)
                return "(no arguments)";
            
            // Pairs appear in the dictionary's enumeration order as "key: value" joined by ", ".
            // For example, {name: "Chrome", force: true} renders as "name: Chrome, force: True".
            return string.Join(", ", Arguments.Select(kv => $"{kv.Key}: {FormatValue(kv.Value)}"));
        }
    }
    
    /// <summary>
    /// Arguments parsed from model output usually arrive as JsonElement. Its ToString gives the
    /// plain text for a JSON string and the raw JSON for objects and arrays. Because ToString may
    /// return null for other types, that case falls back to "null".
    /// </summary>
    private static string FormatValue(object? value) => value switch
    {
        null => "null",
        JsonElement json => json.ToString(),
        _ => value.ToString() ?? "null"
    };
}

/// <summary>
/// Represents the user's response to an approval request.
/// Matches the pattern of Microsoft.Extensions.AI.FunctionApprovalResponseContent
/// but is decoupled from that specific type for flexibility.
/// </summary>
public sealed class FunctionApprovalResponse
{
    /// <summary>
    /// The call ID of the original request (must match FunctionApprovalRequest.CallId).
    /// </summary>
    public required string CallId { get; init; }
    
    /// <summary>
    /// True if the function was approved for execution, False if denied.
    /// </summary>
    public required bool IsApproved { get; init; }
    
    /// <summary>
    /// Optional reason/explanation if the request was denied.
    /// </summary>
    public string? RejectionReason { get; init; }
}

/// <summary>
/// Configuration for function approval requirements.
/// </summary>
public sealed class FunctionApprovalConfig
{
    /// <summary>
    /// Whether approval is required for all destructive functions.
    /// </summary>
    public bool RequireApprovalForAll { get; init; } = false;
    
    /// <summary>
    /// Specific functions that require approval.
    /// </summary>
    public HashSet<string> RequireApprovalFor { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Functions exempt from approval requirements.
    /// </summary>
    public HashSet<string> ExemptFromApproval { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Checks if a given function requires approval.
    /// </summary>
    public bool RequiresApproval(string functionName)
    {
        // When RequireApprovalForAll is set, RequireApprovalFor is ignored entirely. Every
        // function needs approval unless it is exempt, and ExemptFromApproval is consulted only in
        // this mode.
        if (RequireApprovalForAll)
            return !ExemptFromApproval.Contains(functionName);
        
        // Otherwise only names in RequireApprovalFor need approval, and an unlisted or misspelled
        // function runs without asking. The presets Default, RequireAll and None assign new
        // HashSets built with the default ordinal, case-sensitive comparer, which replaces the
        // OrdinalIgnoreCase set from the property initializer. Under those presets "endprocess"
        // would therefore not match "EndProcess". Each preset getter also builds a fresh instance,
        // so changes made to one returned object are not seen by the next access.
        return RequireApprovalFor.Contains(functionName);
    }
    
    /// <summary>
    /// Default configuration with approval required for destructive actions.
    /// This is the recommended configuration for production use.
    /// </summary>
    public static FunctionApprovalConfig Default => new()
    {
        RequireApprovalForAll = false,
        RequireApprovalFor = new HashSet<string>
        {
            // Process management
            "EndProcess",
            "RestartExplorerShell",
            
            // System configuration
            "DisableStartupPrograms",
            "ClearBrowserJunk",
            "EmptyRecycleBin",
            "RestartPc",
            "ResetNetwork",
            
            // Display/Audio settings
            "ChangeResolution",
            "SetBrightness",
            
            // Disk operations
            "CleanDiskSpace",
            "DefragmentDisk",
            "CheckDisk",
            
            // Security scans
            "StartDefenderQuickScan",
            "ScheduleDefenderOfflineScan",
            
            // Service operations
            "ResetAudioServices",
            
            // Software operations
            "UninstallSoftware",
            "RepairSoftware",
            "InstallSoftware"
        }
    };
    
    /// <summary>
    /// Strict configuration requiring approval for ALL functions including read-only.
    /// </summary>
    public static FunctionApprovalConfig RequireAll => new() 
    { 
        RequireApprovalForAll = true,
        ExemptFromApproval = new HashSet<string>()
    };
    
    /// <summary>
    /// Lenient configuration with no approval requirements (for testing only).
    /// </summary>
    public static FunctionApprovalConfig None => new()
    {
        RequireApprovalForAll = false,
        RequireApprovalFor = new HashSet<string>()
    };
}

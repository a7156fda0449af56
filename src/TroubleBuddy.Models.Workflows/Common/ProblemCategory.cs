namespace TroubleBuddy.Models.Common;

/// <summary>The kind of problem a tool, workflow or monitoring event belongs to.</summary>
public enum ProblemCategory
{
    Display,
    Performance,
    Security,
    Storage,
    Audio,
    Software,
    Hardware
}

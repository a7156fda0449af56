namespace TroubleBuddy.Models.Workflows;

/// <summary>
/// Base class for every payload that crosses a workflow edge.
/// It guarantees a human‑readable <see cref="Reasoning"/> trail.
/// </summary>
/// <remarks>
/// Keeping the type “Dumb” (no framework dependencies) means it can be
/// safely reused by CLI tools, unit tests or alternative orchestration
/// layers.
/// </remarks>
public abstract record ReasoningBase(string Reasoning)
{
    /// <summary>
    /// Short, natural‑language explanation of why a node produced
    /// this particular output (e.g. “Found 4 GiB free — sufficient for defrag.”).
    /// Pass a single sentence or two; avoid multi‑paragraph dumps.
    /// </summary>
    public string Reasoning { get; init; } = Reasoning;
}

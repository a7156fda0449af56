namespace TroubleBuddy.Core.Tests;

/// <summary>
/// Tests that change environment variables or global state (Serilog's Log, Sentry, local app data)
/// run in this collection, one at a time and never beside another test.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class GlobalStateCollection
{
    public const string Name = "Global state";

    /// <summary>Sets environment variables for the length of a test and puts them back after.</summary>
    public static IDisposable Environment(params (string Name, string? Value)[] variables)
    {
        var saved = variables.Select(v => (v.Name, System.Environment.GetEnvironmentVariable(v.Name))).ToList();
        foreach (var (name, value) in variables) System.Environment.SetEnvironmentVariable(name, value);
        return new Restore(() => saved.ForEach(v => System.Environment.SetEnvironmentVariable(v.Name, v.Item2)));
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}

namespace BrinoMex.Core.Configuration;

/// <summary>
/// How many ways a value is in use — the count the Deactivate prompt shows.
/// <see cref="RecordCount"/> is the number of records pointing at it; <see cref="ChildCount"/>
/// is the number of child rows that point at it.
/// </summary>
public sealed record LookupUsage(int RecordCount, int ChildCount)
{
    /// <summary>Records plus children — what the prompt reports as "in use".</summary>
    public int Total => RecordCount + ChildCount;
}

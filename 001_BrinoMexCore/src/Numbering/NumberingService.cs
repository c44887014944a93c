/*
 * Issues yearly document numbers of the form PREFIX-YEAR-NNNN and lets an authorised user change
 * the prefix for each sequence key. LoadAsync reads the stored prefixes and fills in any missing
 * defaults. Until it runs, the in-memory settings are empty, so Format falls back to the default
 * prefixes. NextAsync increments the counter row for the key and the current year under a
 * semaphore, while PreviewNextAsync only reads it. Prefix changes are validated, saved to the
 * settings store and written to the audit log.
 */
using System.Text.RegularExpressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Numbering;

/// <summary>
/// Issues document numbers in the form PREFIX-YEAR-SEQ (e.g. CL-2026-0001).
/// </summary>
public sealed partial class NumberingService(
    IRepository<NumberSequence> sequences,
    ISettingsStore settings,
    IAuthorizationService authz,
    IAuditService audit,
    ITextProvider text) : INumberingService
{
    public const string StoreKey = "Numbering";

    /// <summary>
    /// Serialises NextAsync calls within this instance, so two callers cannot read the same
    /// LastValue and issue the same number.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private NumberingSettings _settings = new();

    public IReadOnlyDictionary<string, string> Prefixes => _settings.Prefixes;

    public async Task LoadAsync()
    {
        // Replaces the whole in-memory settings object with the stored one.
        _settings = await settings.GetAsync<NumberingSettings>(StoreKey);

        // Make sure every known key has a prefix.
        var changed = false;
        foreach (var (key, value) in SequenceKeys.DefaultPrefixes)
        {
            if (!_settings.Prefixes.ContainsKey(key))
            {
                _settings.Prefixes[key] = value;
                changed = true;
            }
        }

        // Saves only when a default was added, so a stored map that is already complete is not
        // rewritten.
        if (changed)
        {
            await settings.SaveAsync(StoreKey, _settings);
        }
    }

    public async Task<string> NextAsync(string sequenceKey)
    {
        await _lock.WaitAsync();
        try
        {
            var year = DateTime.Today.Year;
            var seq = (await sequences.FindAsync(s => s.Key == sequenceKey && s.Year == year)).FirstOrDefault();
            if (seq == null)
            {
                // The first number for a key in a year is 1. A new year has no row yet, so
                // numbering restarts every year.
                seq = new NumberSequence { Key = sequenceKey, Year = year, LastValue = 1 };
                await sequences.AddAsync(seq);
            }
            else
            {
                seq.LastValue++;
                await sequences.UpdateAsync(seq);
            }

            return Format(sequenceKey, year, seq.LastValue);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Computed without the lock and without saving. With LastValue 41 it returns the number ending
    /// in 0042, but a later NextAsync returns a higher number if other NextAsync calls run first.
    /// </summary>
    public async Task<string> PreviewNextAsync(string sequenceKey)
    {
        var year = DateTime.Today.Year;
        var seq = (await sequences.FindAsync(s => s.Key == sequenceKey && s.Year == year)).FirstOrDefault();
        return Format(sequenceKey, year, (seq?.LastValue ?? 0) + 1);
    }

    public async Task<OperationResult> SetPrefixAsync(string sequenceKey, string prefix)
    {
        if (!authz.Has("settings.manage"))
        {
            return OperationResult.Fail(text.Get("Err_Forbidden"));
        }

        if (!SequenceKeys.DefaultPrefixes.ContainsKey(sequenceKey))
        {
            return OperationResult.Fail(text.Get("Err_NotFound"));
        }

        // Null becomes an empty string, which fails the pattern. For example, " cl " becomes "CL".
        var p = prefix?.Trim().ToUpperInvariant() ?? "";
        if (!PrefixPattern().IsMatch(p))
        {
            return OperationResult.Fail(text.Get("Err_PrefixFormat"));
        }

        // Two keys may not share a prefix, because the number format would then not tell their
        // documents apart.
        if (_settings.Prefixes.Any(kv => kv.Key != sequenceKey && kv.Value == p))
        {
            return OperationResult.Fail(text.Get("Err_PrefixDuplicate"));
        }

        var old = _settings.Prefixes.GetValueOrDefault(sequenceKey);
        // An unchanged prefix returns success without saving or writing an audit entry.
        if (old == p)
        {
            return OperationResult.Ok();
        }

        _settings.Prefixes[sequenceKey] = p;
        await settings.SaveAsync(StoreKey, _settings);
        await audit.LogAsync("Update", "Configuration",
            text.Format("Audit_PrefixChanged", text.Get("Seq_" + sequenceKey), old ?? "", p));
        return OperationResult.Ok();
    }

    private string Format(string key, int year, int value)
    {
        // Uses the configured prefix first, then the default for the key, then the literal NO for
        // a key with neither.
        var prefix = _settings.Prefixes.GetValueOrDefault(key, SequenceKeys.DefaultPrefixes.GetValueOrDefault(key, "NO"));
        // The counter is padded to at least four digits. For example, 7 gives 0007, while 12345
        // prints in full.
        return $"{prefix}-{year}-{value:0000}";
    }

    /// <summary>
    /// One to six ASCII letters. The input is upper-cased first, so stored prefixes contain only
    /// capitals.
    /// </summary>
    [GeneratedRegex("^[A-Za-z]{1,6}$")]
    private static partial Regex PrefixPattern();
}

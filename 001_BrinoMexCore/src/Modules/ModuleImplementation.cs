namespace BrinoMex.Core.Modules;

/// <summary>
/// يُسجّل لكل وحدة منفذة فعلياً.
/// </summary>
public sealed record ModuleImplementation(string Key);

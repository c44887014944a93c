/*
 * Saved enable flags per module key; a state created with only a key is enabled.
 */
namespace BrinoMex.Core.Modules;

public sealed class ModuleSettings
{
    public List<ModuleState> Modules { get; set; } = [];
}

public sealed class ModuleState
{
    public string Key { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
}

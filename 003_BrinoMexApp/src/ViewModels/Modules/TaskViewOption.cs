/*
 * Pairs a task view with its display label.
 */
using BrinoMex.Core.Tasks;

namespace BrinoMex.App.ViewModels.Modules;
public sealed record TaskViewOption(TaskView View, string Name)
{
    /// <summary>
    /// Controls that render items through ToString show Name.
    /// </summary>
    public override string ToString() => Name;
}

namespace BrinoMex.Core.Modules;

/// <summary>
/// الحالة الفعلية لوحدة: تعريفها، هل هي منفذة، هل مفعلة، هل تظهر في القائمة، وترتيبها.
/// </summary>
public sealed record ModuleStatus(
    ModuleDefinition Definition,
    bool IsImplemented,
    bool IsEnabled,
    bool ShowInSidebar,
    int Order);

/*
 * Contract each module implements to add a dashboard card. The dashboard service filters providers
 * by ModuleKey and RequiredPermission, keeps the user's arrangement under Key, and then asks
 * ComputeAsync for the value.
 */
namespace BrinoMex.Core.Dashboard;

/// <summary>
/// A dashboard card contributed by a module. The provider specifies the module and the
/// permission the current viewer needs — only the platform core applies them.
/// The provider computes a small, already-secured summary; the Basic platform renders
/// the card generically on every platform.
/// </summary>
public interface IDashboardCardProvider
{
    /// <summary>Stable default layout key (also the persisted arrangement key).</summary>
    string Key { get; }

    /// <summary>
    /// Two titles so the card can show in either UI language.
    /// </summary>
    string TitleAr { get; }
    string TitleEn { get; }

    /// <summary>Emoji icon glyph shown on the card.</summary>
    string Icon { get; }

    /// <summary>Module required; empty when always allowed.</summary>
    string ModuleKey { get; }

    /// <summary>Permission key required; empty when always visible.</summary>
    string? RequiredPermission { get; }

    /// <summary>Computes the card's summary; never returns modal UI.</summary>
    Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default);
}

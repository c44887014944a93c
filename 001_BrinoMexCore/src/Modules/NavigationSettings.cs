/*
 * Saved sidebar order and visibility per module key; a new item defaults to order 0 and shown.
 */
namespace BrinoMex.Core.Modules;

/// <summary>ترتيب القائمة واختيارات الإظهار فقط.</summary>
public sealed class NavigationSettings
{
    public List<NavigationItemState> Items { get; set; } = [];
}

public sealed class NavigationItemState
{
    public string Key { get; set; } = "";
    public int Order { get; set; }
    public bool ShowInSidebar { get; set; } = true;
}

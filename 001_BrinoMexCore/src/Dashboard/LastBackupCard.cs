/*
 * Shows when the last completed backup was made, with a detail line saying how many calendar days
 * ago that was. When no backup has ever been recorded, it shows a warning and advice text instead.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Backup;

namespace BrinoMex.Core.Dashboard;

/// <summary>
/// بطاقة النسخ الاحتياطي: تاريخ آخر نسخة منجزة، مع تنبيهٍ صريحٍ إن لم تُنجز
/// أي نسخة قط.
/// </summary>
public sealed class LastBackupCard : IDashboardCardProvider
{
    private readonly IBackupService _backup;
    private readonly ITextProvider _text;

    public LastBackupCard(IBackupService backup, ITextProvider text)
    {
        _backup = backup;
        _text = text;
    }

    public string Key => "backup.last";
    public string TitleAr => "آخر نسخة احتياطية";
    public string TitleEn => "Last Backup";
    public string Icon => "\uE74E"; // Save
    public string ModuleKey => "backup";
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        var state = await _backup.GetStateAsync();
        if (state.LastBackupAt is not { } last)
            return new DashboardCardValue(_text.Get("Card_NoBackup"), _text.Get("Card_BackupAdvice"));

        // Days are counted by calendar date, not elapsed hours. A backup made late yesterday
        // counts as 1 day even if it was minutes ago, and any backup today counts as 0.
        var days = (int)(DateTime.Today - last.Date).TotalDays;
        var detail = days == 0
            ? _text.Get("Card_Today")
            : _text.Format("Card_DaysAgo", days);
        return new DashboardCardValue(last.ToString("dd/MM/yyyy HH:mm"), detail);
    }
}

/*
 * Edits a hearing's outcome and, when a next date is picked, a next hearing. SaveAsync checks the
 * input, joins NextDate and NextTime into one value, and hands both to the session service. It
 * raises Saved only when Check accepts the result, while Cancel just raises Cancelled so the host
 * can close the editor.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Sessions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>A hearing's outcome and, optionally, the date of the next hearing.</summary>
public sealed partial class OutcomeEditorViewModel : ViewModelBase
{
    private readonly ISessionService _sessions;
    private Guid _sessionId;

    [ObservableProperty] private string _title;
    [ObservableProperty] private string _outcome;

    /// <summary>Set to have the next hearing scheduled when the outcome is saved.</summary>
    [ObservableProperty] private DateTime? _nextDate;
    [ObservableProperty] private string _nextTime;

    [ObservableProperty] private bool _nextAlreadyCreated;

    public OutcomeEditorViewModel(UiContext ui, ISessionService sessions) : base(ui)
    {
        _sessions = sessions;
        _title = "";
        // Default start time, used only once a next date is chosen.
        _nextTime = "09:00";
    }

    /// <summary>Fills the sheet for a session; a next date is offered only while no next hearing exists.</summary>
    public void Load(CourtSession session, string caseNumber)
    {
        _sessionId = session.Id;
        Title = $"{T("Field_Outcome")} — {caseNumber} · {session.Date:dd/MM/yyyy HH:mm}";
        Outcome = session.Outcome ?? "";
        NextDate = null;
        NextAlreadyCreated = session.NextSessionId is not null;
    }

    public event EventHandler? Saved;
    public event EventHandler? Cancelled;

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        if (HasInvalidInput())
            return;

        // Only build the date when a start date was given at all. An empty
        // date field with a default time would otherwise quietly schedule a
        // next hearing nobody asked for.
        DateTime? next = null;
        if (NextDate is not null)
        {
            next = TimeText.Combine(NextDate, NextTime);
            // A null from Combine means the time text did not parse, so the save stops here
            // instead of dropping the next hearing.
            if (next is null) { ErrorMessage = T("Err_TimeFormat"); return; }
        }

        // A null Outcome is sent as empty text.
        var r = await _sessions.RecordOutcomeAsync(_sessionId, Outcome ?? "", next);
        if (Check(r)) Saved?.Invoke(this, EventArgs.Empty);
    });

    [RelayCommand] private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);
}

namespace BrinoMex.App.Views.Dialogs;

/// <summary>
/// Input kinds a prompt field can take: single-line text, multi-line text, or masked password.
/// </summary>
public enum PromptFieldKind { Text, Multiline, Password }

namespace BrinoMex.Core.Common;

/// <summary>
/// Thrown by service guards when the current user lacks a permission.
/// </summary>
public sealed class PermissionDeniedException(string message) : Exception(message);

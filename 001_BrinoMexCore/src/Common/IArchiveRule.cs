namespace BrinoMex.Core.Common;

/// <summary>
/// كلّ وحدة تحقّق عوائق أرشفة سجلّاتها بهذه الواجهة.
/// </summary>
public interface IArchiveRule<T> where T : BusinessRecord
{
    /// <summary>Reasons preventing archiving; empty = archiving allowed.</summary>
    Task<IReadOnlyList<string>> GetBlockersAsync(T record);
}

/*
 * Counts how many legal documents use a given lookup item, so callers can tell whether a document
 * type is still in use. Only the document-type list is counted, and every other list reports zero.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;

namespace BrinoMex.Core.Documents;

/// <summary>
/// الوثائق تعتمد على القوائم المنسدلة المخصصة (DocumentType)، وتحفظ المعرف فقط
/// دون أي مرجع في قاعدة البيانات. عند حذف نوع وثيقة كانت هناك وثائق تستخدمه،
/// تظل الوثائق مرتبطة بنوع محذوف، فتظهر بلا نوع ولا إمكانية لإعادة ضبطها.
/// </summary>
public sealed class DocumentLookupUsage : ILookupUsageProvider
{
    private readonly IRepository<LegalDocument> _documents;

    public DocumentLookupUsage(IRepository<LegalDocument> documents)
    {
        _documents = documents;
    }

    public Task<int> CountUsagesAsync(string listKey, Guid itemId)
    {
        // The key comparison is ordinal and case-sensitive, so any other spelling counts zero.
        if (listKey != "DocumentTypes")
            return Task.FromResult(0);
        return _documents.CountAsync(d => d.TypeId == itemId);
    }
}

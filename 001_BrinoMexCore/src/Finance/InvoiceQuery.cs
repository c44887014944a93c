using BrinoMex.Core.Clients;

namespace BrinoMex.Core.Finance;

/// <summary>استعلام الفواتير متعدد المعايير.</summary>
public sealed class InvoiceQuery
{
    /// <summary>نص بحث في الرقم / البيان.</summary>
    public string? Search { get; set; }

    /// <summary>فلتر الموكل.</summary>
    public Guid? ClientId { get; set; }

    /// <summary>فلتر القضية.</summary>
    public Guid? CaseId { get; set; }

    /// <summary>فلتر العقد.</summary>
    public Guid? ContractId { get; set; }

    /// <summary>فلتر الحالة.</summary>
    public InvoicePaymentStatus? Status { get; set; }

    /// <summary>المتأخرة فقط.</summary>
    public bool OverdueOnly { get; set; }

    /// <summary>غير المدفوعة بالكامل فقط.</summary>
    public bool OpenOnly { get; set; }

    /// <summary>من تاريخ الإصدار.</summary>
    public DateTime? From { get; set; }

    /// <summary>إلى تاريخ الإصدار.</summary>
    public DateTime? To { get; set; }

    /// <summary>تضمين المؤرشفة.</summary>
    public bool IncludeArchived { get; set; }
}

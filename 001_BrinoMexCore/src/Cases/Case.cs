/*
 * Defines a case together with its owned parts: opposing parties, litigation stages and a
 * status-change log, all held as lists on the case. Properties marked with AuditField feed the
 * audit trail. The list keys and the reference names "client" and "staff" tie a Guid to a display
 * label. CurrentStage and IsAssignedTo are derived from those lists, and the access policy relies
 * on IsAssignedTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Cases;

/// <summary>بيان خصم داخل القضية.</summary>
public class CaseParty
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? RoleId { get; set; }
    public string Name { get; set; } = "";
    public string? Lawyer { get; set; }
    public string? Notes { get; set; }
}

/// <summary>درجة تقاضٍ داخل القضية — مرحلة قضائية مستقلة لها مرجعها.</summary>
public class CaseStage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? DegreeId { get; set; }
    public Guid? CourtId { get; set; }
    public Guid? CircuitId { get; set; }
    public string? AutomatedNumber { get; set; }
    public int? Year { get; set; }
    public DateTime? FilingDate { get; set; }
    public string? Judgment { get; set; }
    public DateTime? JudgmentDate { get; set; }
    public string? JudgmentText { get; set; }
    /// <summary>
    /// Local creation time. CurrentStage uses it to order stages that share a filing date or have
    /// none, so the later-created stage counts as current.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>سجل تغيير حالة القضية.</summary>
public class CaseStatusChange
{
    public DateTime Date { get; set; } = DateTime.Now;
    public Guid? FromStatusId { get; set; }
    public Guid? ToStatusId { get; set; }
    public string Username { get; set; } = "";
    public string? Note { get; set; }
    public Guid? UserId { get; set; }
}

/// <summary>القضية — كيان المنظومة المحوري.</summary>
[Collection("Cases")]
public class Case : BusinessRecord
{
    public string Number { get; set; } = "";

    [AuditField("Field_Subject")]
    public string Subject { get; set; } = "";

    /// <summary>نوع القضية (قائمة قابلة للتوسيع).</summary>
    [AuditField("Field_CaseType", LookupList = "CaseTypes")]
    public Guid? TypeId { get; set; }

    /// <summary>حالة التسلسل — محطة في مرحلة جريان القضية، وكل تغيير يسجَّل.</summary>
    public Guid? StatusId { get; set; }

    /// <summary>الموكل.</summary>
    [AuditField("Field_Client", Reference = "client")]
    public Guid ClientId { get; set; }

    /// <summary>صفة الموكل في هذه الدعوى.</summary>
    [AuditField("Field_ClientRole", LookupList = "PartyRoles")]
    public Guid? ClientRoleId { get; set; }

    /// <summary>المحامي المسؤول.</summary>
    [AuditField("Field_ResponsibleLawyer", Reference = "staff")]
    public Guid? ResponsibleLawyerId { get; set; }

    /// <summary>
    /// Staff assigned besides the responsible lawyer. IsAssignedTo checks membership here, which
    /// lets these members see the case without the view-all permission.
    /// </summary>
    public List<Guid> TeamIds { get; set; } = new();

    [AuditField("Field_OpenDate")]
    public DateTime OpenDate { get; set; } = DateTime.Today;

    [AuditField("Field_ClaimAmount")]
    public decimal? ClaimAmount { get; set; }

    public List<CaseParty> Opponents { get; set; } = new();
    public List<CaseStage> Stages { get; set; } = new();
    /// <summary>
    /// StatusId has a plain setter, so entries here are not added automatically when the status is
    /// assigned.
    /// </summary>
    public List<CaseStatusChange> StatusHistory { get; set; } = new();

    [AuditField("Field_CloseDate")]
    public DateTime? CloseDate { get; set; }

    [AuditField("Field_Notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Orders stages by filing date, treating a missing date as DateTime.MinValue so undated stages
    /// sort first, then by CreatedAt, and takes the last. Example: stages filed in March and in May
    /// plus an undated one give the May stage. No stages gives null.
    /// </summary>
    public CaseStage? CurrentStage => Stages
        .OrderBy(s => s.FilingDate ?? DateTime.MinValue).ThenBy(s => s.CreatedAt).LastOrDefault();

    /// <summary>هل القضية مسندة إلى الموظف المعطى (مسؤولاً أو فريقاً)؟</summary>
    public bool IsAssignedTo(Guid staffId) =>
        ResponsibleLawyerId == staffId || TeamIds.Contains(staffId);
}

namespace BrinoMex.Core.Templates;

/// <summary>
/// متغيّر يُستخدم في القوالب لربط البيانات من النظام.
/// </summary>
public sealed record TemplateVariable(string Key, TemplateVariableGroup Group, string LabelKey)
{
    /// <summary>الشكل النصي داخل القالب.</summary>
    public string Placeholder => "{{" + Key + "}}";
}

/// <summary>فهرس المتغيّرات — سِجل كامل.</summary>
public static class TemplateVariables
{
    /// <summary>كل المتغيّرات المعرّفة.</summary>
    public static IReadOnlyList<TemplateVariable> All { get; } = new List<TemplateVariable>
    {
        // المكتب
        new("اسم_المكتب", TemplateVariableGroup.Office, "Var_OfficeNameAr"),
        new("اسم_المكتب_بالإنجليزية", TemplateVariableGroup.Office, "Var_OfficeNameEn"),
        new("عنوان_المكتب", TemplateVariableGroup.Office, "Var_OfficeAddress"),
        new("هاتف_المكتب", TemplateVariableGroup.Office, "Var_OfficePhone"),
        new("بريد_المكتب", TemplateVariableGroup.Office, "Var_OfficeEmail"),
        new("تاريخ_اليوم", TemplateVariableGroup.General, "Var_Today"),

        // العميل
        new("اسم_العميل", TemplateVariableGroup.Client, "Var_ClientNameAr"),
        new("اسم_العميل_بالإنجليزية", TemplateVariableGroup.Client, "Var_ClientNameEn"),
        new("رقم_العميل", TemplateVariableGroup.Client, "Var_ClientNumber"),
        new("الرقم_المدني", TemplateVariableGroup.Client, "Var_ClientCivilId"),
        new("رقم_السجل_التجاري", TemplateVariableGroup.Client, "Var_ClientCr"),
        new("جنسية_العميل", TemplateVariableGroup.Client, "Var_ClientNationality"),
        new("جوال_العميل", TemplateVariableGroup.Client, "Var_ClientMobile"),
        new("بريد_العميل", TemplateVariableGroup.Client, "Var_ClientEmail"),
        new("عنوان_العميل", TemplateVariableGroup.Client, "Var_ClientAddress"),
        new("ممثل_العميل", TemplateVariableGroup.Client, "Var_ClientRepresentative"),

        // القضية
        new("رقم_القضية", TemplateVariableGroup.Case, "Var_CaseNumber"),
        new("موضوع_القضية", TemplateVariableGroup.Case, "Var_CaseSubject"),
        new("نوع_القضية", TemplateVariableGroup.Case, "Var_CaseType"),
        new("حالة_القضية", TemplateVariableGroup.Case, "Var_CaseStatus"),
        new("صفة_العميل", TemplateVariableGroup.Case, "Var_ClientRole"),
        new("المحامي_المسؤول", TemplateVariableGroup.Case, "Var_Lawyer"),
        new("الخصوم", TemplateVariableGroup.Case, "Var_Opponents"),
        new("درجة_التقاضي", TemplateVariableGroup.Case, "Var_Degree"),
        new("المحكمة", TemplateVariableGroup.Case, "Var_Court"),
        new("الدائرة", TemplateVariableGroup.Case, "Var_Circuit"),
        new("الرقم_الآلي", TemplateVariableGroup.Case, "Var_AutomatedNumber"),
        new("قيمة_المطالبة", TemplateVariableGroup.Case, "Var_ClaimAmount"),
        new("تاريخ_فتح_الملف", TemplateVariableGroup.Case, "Var_OpenDate"),
        new("الجلسة_القادمة", TemplateVariableGroup.Case, "Var_NextSession"),
    };
}

using BrinoMex.Core.Templates;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// 模板行 — ViewModel 层的模板显示包装器。
/// </summary>
public sealed record TemplateRow(DocumentTemplate Template, string TypeName)
{
    /// <summary>模板名称。</summary>
    public string Name => Template.Name;

    /// <summary>备注信息。</summary>
    public string Description => Template.Description;

    /// <summary>文件名。</summary>
    public string FileName => Template.File.OriginalName;

    /// <summary>是否用户归档。</summary>
    public bool IsArchived => Template.IsArchived;
}

/// <summary>
/// 变量行 — ViewModel 层的变量显示包装器。
/// </summary>
public sealed record VariableRow(string Placeholder, string Label, string Group);

/// <summary>
/// 生成目标选项。
/// </summary>
public sealed record GenerateTargetOption(GenerateTarget Target, string Name)
{
    /// <summary>显示名称。</summary>
    public override string ToString() => Name;
}

/*
 * Fixed product identity constants; Version reads the assembly version as three parts and falls
 * back to 1.0.0 when none is set.
 */
namespace BrinoMex.Core.Branding;

/// <summary>هوية المنتج الثابتة.</summary>
public static class ProductInfo
{
    public const string Name = "AG LEX";
    public const string Copyright = "CONTOSO ALL RIGHTS RESERVED";

    /// <summary>اسم مجلد البيانات.</summary>
    public const string DataFolderName = "BRINOMEX";

    public static string Version =>
        typeof(ProductInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}

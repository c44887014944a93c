/*
 * Document template contracts: ITemplateService keeps template records with their files, reports
 * placeholders it does not recognise, and generates titled documents for an optional case and
 * client. ITemplateRenderer validates a template file, finds its placeholders and renders a filled
 * copy to an output path. TemplateVariableGroup names the value sources: office, client, case and
 * general.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Templates;

public enum TemplateVariableGroup { Office, Client, Case, General }

public interface ITemplateService
{
    Task<IReadOnlyList<DocumentTemplate>> SearchAsync(string? search, bool includeArchived);
    Task<DocumentTemplate?> GetAsync(Guid id);
    Task<OperationResult<DocumentTemplate>> CreateAsync(DocumentTemplate template, string sourcePath);
    Task<OperationResult> UpdateAsync(DocumentTemplate template, string? newFilePath);
    Task<OperationResult> ArchiveAsync(Guid id, string? reason);
    Task<OperationResult> RestoreAsync(Guid id);
    Task<OperationResult> DeleteAsync(Guid id);
    Task<IReadOnlyList<string>> GetUnknownPlaceholdersAsync(Guid id);
    /// <summary>
    /// Both caseId and clientId are nullable, so a caller may generate a document without a case,
    /// without a client, or without either.
    /// </summary>
    Task<OperationResult<GeneratedDocument>> GenerateAsync(Guid templateId, Guid? caseId, Guid? clientId, string title);
}

public interface ITemplateRenderer
{
    string? Validate(string path);

    IReadOnlyList<string> FindPlaceholders(string path);

    /** Vytvoří výstupní kopii a nahradí všechny proměnné.
     * Vstupem jsou původní cesta šablony a plná výstupní cesta,
     * values obsahují kanonické jméno proměnné → text k vložení. */
    IReadOnlyList<string> Render(string templatePath, string outputPath, IReadOnlyDictionary<string, string> values);
}

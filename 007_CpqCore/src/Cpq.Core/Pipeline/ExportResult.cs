/*
 * Holds the outcome of one .cpq export: success flag, error summary, archive path and warning
 * list.
 */
namespace Cpq.Core.Pipeline;

/// <summary>Итог экспорта в пакет .cpq.</summary>
public sealed class ExportResult
{
    public bool Success { get; set; }
    public string? ErrorSummary { get; set; }
    public string ArchivePath { get; set; } = "";
    public List<string> Warnings { get; set; } = new();
}

/*
 * Reports whether any reference has kind ui, var, const or table, compared trimmed and
 * case-insensitively. A null sequence yields false.
 */
using System.Linq;
using Cpq.Core.Capture;

namespace Cpq.Cad;

/// <summary>Утилиты каталога ссылок.</summary>
public static class RuleBuilderCatalog
{
    public static bool SkipSyntheticPageSize(IEnumerable<ProjectEntityRef> entities)
    {
        if (entities == null) return false;
        return entities.Any(e =>
        {
            var k = (e.Kind ?? "").Trim().ToLowerInvariant();
            return k is "ui" or "var" or "const" or "table";
        });
    }
}

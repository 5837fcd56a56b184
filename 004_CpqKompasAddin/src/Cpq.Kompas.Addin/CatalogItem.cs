/*
 * Plain property bag for a catalog entry; four strings default to empty, while Value and Address
 * start null.
 */
namespace Cpq.Kompas.Addin
{
    public sealed class CatalogItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string CadType { get; set; } = "";
        public string Category { get; set; } = "";
        public string Value { get; set; }
        public string Address { get; set; }
    }
}

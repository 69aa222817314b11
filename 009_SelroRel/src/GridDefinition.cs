using System.Collections.Generic;

namespace SelroRel
{
    /// <summary>
    /// Column definition of a grid: names, headers, writability and cell types are matched by
    /// index, so the four lists keep the same length and order.
    /// </summary>
    public class GridDefinition
    {
        public List<string> ColNames { get; }
        public List<string> ColHeaders { get; }
        public List<bool> ColWritable { get; }
        public List<GridCellCode> ColTypes { get; }

        public GridDefinition(List<string> names, List<string> headers, List<bool> writable, List<GridCellCode> types)
        {
            ColNames = names;
            ColHeaders = headers;
            ColWritable = writable;
            ColTypes = types;
        }
    }
}

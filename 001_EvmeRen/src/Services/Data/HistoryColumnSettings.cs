using System.Collections.Generic;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// The History grid's saved column layout, one entry per column in physical order.
    /// </summary>
    public class HistoryColumnSettings
    {
        public List<ColumnInfo> Columns { get; set; } = new List<ColumnInfo>();
    }

    /// <summary>
    /// Header holds the column's physical index as invariant text; a Width of 0 means none saved.
    /// </summary>
    public class ColumnInfo
    {
        public string Header { get; set; } = string.Empty;
        public int DisplayIndex { get; set; }
        public double Width { get; set; }
    }
}

using System.Collections.Generic;

namespace ConduitRouteIQ.Services
{
    /// <summary>
    /// One worksheet of a workbook: a name, its rows, the header row count and
    /// optional column widths.
    /// </summary>
    public sealed class XlsxSheet
    {
        public string Name;
        /// <summary>Each row is an array of string|double cells.</summary>
        public readonly List<object[]> Rows = new List<object[]>();
        /// <summary>Number of leading header rows.</summary>
        public int HeaderRowCount = 1;
        /// <summary>Optional column widths (in character units). Empty = Excel default.</summary>
        public double[] ColumnWidths;

        public XlsxSheet(string name) { Name = name; }

        public void AddRow(params object[] cells) { Rows.Add(cells ?? new object[0]); }
    }
}

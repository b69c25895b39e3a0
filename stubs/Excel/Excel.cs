// Stand-in for Microsoft Excel and its interop assembly Microsoft.Office.Interop.Excel, which need Windows:
// only the members that ExcelToCSV calls, reading the workbook with ClosedXML.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Opens workbooks with ClosedXML instead of starting Excel, so Quit here does nothing, while
    /// the real Application.Quit closes the Excel process.
    /// </summary>
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Open(string filename)
        {
            return new Workbook(new XLWorkbook(filename));
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook workbook;

        internal Workbook(XLWorkbook workbook)
        {
            this.workbook = workbook;
            Sheets = new Sheets(workbook);
        }

        public Sheets Sheets { get; }

        public void Close()
        {
            workbook.Dispose();
        }
    }

    public class Sheets
    {
        private readonly XLWorkbook workbook;

        internal Sheets(XLWorkbook workbook)
        {
            this.workbook = workbook;
        }

        public Worksheet this[int index] => new Worksheet(workbook.Worksheet(index));
    }

    public class Worksheet
    {
        private readonly IXLWorksheet worksheet;

        internal Worksheet(IXLWorksheet worksheet)
        {
            this.worksheet = worksheet;
        }

        public Range UsedRange
        {
            get
            {
                var cells = worksheet.RangeUsed() ?? worksheet.Range("A1");
                return new Range(cells, cells.RowCount() * cells.ColumnCount());
            }
        }
    }

    public class Range
    {
        private readonly IXLRange cells;

        internal Range(IXLRange cells, int count)
        {
            this.cells = cells;
            Count = count;
        }

        public int Count { get; }

        public Range Columns => new Range(cells, cells.ColumnCount());

        public Range Rows => new Range(cells, cells.RowCount());

        public Range this[int row, int column] => new Range(cells.Cell(row, column).AsRange(), 1);

        public object Value2
        {
            get
            {
                var value = cells.FirstCell().Value;
                // Non-blank cells give a boxed ClosedXML XLCellValue here, while Excel's Value2
                // gives plain values such as double or string.
                return value.IsBlank ? null : (object)value;
            }
        }

        public string Text => cells.FirstCell().GetFormattedString();
    }
}

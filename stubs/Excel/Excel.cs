// Stand-in for Excel's COM interop (Microsoft.Office.Interop.Excel): COM Excel is not available
// here, so these classes hand the work (writing and reading .xlsx files) to ClosedXML. Only the
// members that SelroRel's UtilExcel calls are present.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlCellType
    {
        xlCellTypeLastCell = 11
    }

    public enum XlFileFormat
    {
        xlOpenXMLWorkbook = 51
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public bool Visible { get; set; }

        public bool DisplayAlerts { get; set; } = true;

        public Workbooks Workbooks { get; }

        public void Quit()
        {
            Workbooks.CloseAll();
        }
    }

    public class Workbooks
    {
        private readonly Application m_app;
        private readonly List<Workbook> m_books = new List<Workbook>();

        internal Workbooks(Application app)
        {
            m_app = app;
        }

        /// <summary>A new blank workbook with one sheet; the template argument is not used.</summary>
        public Workbook Add(object Template)
        {
            var xl = new XLWorkbook();
            xl.Worksheets.Add("Sheet1");
            var book = new Workbook(m_app, xl, null);
            m_books.Add(book);
            return book;
        }

        public Workbook Open(string Filename)
        {
            string path = Path.GetFullPath(Filename);
            var book = new Workbook(m_app, new XLWorkbook(path), path);
            m_books.Add(book);
            return book;
        }

        internal void Remove(Workbook book)
        {
            m_books.Remove(book);
        }

        internal void CloseAll()
        {
            foreach (var book in m_books.ToArray())
            {
                book.Close(false, Type.Missing, Type.Missing);
            }
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook m_xl;
        private string m_path;

        internal Workbook(Application app, XLWorkbook xl, string path)
        {
            Application = app;
            m_xl = xl;
            m_path = path;
            Sheets = new Sheets(this, xl);
            Saved = path != null;
        }

        public Application Application { get; }

        public Sheets Worksheets
        {
            get
            {
                return Sheets;
            }
        }

        public Sheets Sheets { get; }

        public bool Saved { get; set; }

        public bool DoNotPromptForConvert { get; set; }

        public bool CheckCompatibility { get; set; } = true;

        /// <summary>
        /// Writes the workbook as .xlsx to Filename, whatever its extension. Only the file name and
        /// the .xlsx format are used; the other arguments are not.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup,
            XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            string path = Path.GetFullPath((string)Filename);
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                m_xl.SaveAs(file);
            }
            m_path = path;
            Saved = true;
        }

        /// <summary>Saves first when SaveChanges is true, the book has a file and has changed since.</summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            if (SaveChanges is bool save && save && !Saved && m_path != null)
            {
                m_xl.Save();
                Saved = true;
            }
            m_xl.Dispose();
            Application.Workbooks.Remove(this);
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly List<Worksheet> m_sheets = new List<Worksheet>();

        internal Sheets(Workbook book, XLWorkbook xl)
        {
            foreach (var ws in xl.Worksheets)
            {
                m_sheets.Add(new Worksheet(book, ws));
            }
        }

        // Renamed so that its accessor does not clash with get_Item, which callers call by name.
        /// <summary>Index is 1-based, or a sheet name.</summary>
        [IndexerName("Index")]
        public object this[object Index]
        {
            get
            {
                return get_Item(Index);
            }
        }

        public object get_Item(object Index)
        {
            if (Index is string name)
            {
                return m_sheets.Find(s => s.Name == name);
            }
            return m_sheets[Convert.ToInt32(Index) - 1];
        }

        public IEnumerator GetEnumerator()
        {
            return m_sheets.GetEnumerator();
        }
    }

    public class Worksheet
    {
        internal readonly Workbook m_book;
        internal readonly IXLWorksheet m_ws;

        internal Worksheet(Workbook book, IXLWorksheet ws)
        {
            m_book = book;
            m_ws = ws;
        }

        public string Name
        {
            get
            {
                return m_ws.Name;
            }
        }

        /// <summary>All cells of the sheet.</summary>
        public Range Cells
        {
            get
            {
                return new Range(this, null);
            }
        }

        /// <summary>
        /// The rectangle that spans both arguments, each an address such as "A1" or "B2:C3" or a
        /// Range of this sheet.
        /// </summary>
        public Range get_Range(object Cell1, object Cell2)
        {
            IXLRangeAddress a = toRange(Cell1).RangeAddress;
            IXLRangeAddress b = toRange(Cell2).RangeAddress;
            return new Range(this, m_ws.Range(
                Math.Min(a.FirstAddress.RowNumber, b.FirstAddress.RowNumber),
                Math.Min(a.FirstAddress.ColumnNumber, b.FirstAddress.ColumnNumber),
                Math.Max(a.LastAddress.RowNumber, b.LastAddress.RowNumber),
                Math.Max(a.LastAddress.ColumnNumber, b.LastAddress.ColumnNumber)));
        }

        private IXLRange toRange(object cell)
        {
            if (cell is Range range)
            {
                return range.XLRange;
            }
            return m_ws.Range((string)cell);
        }
    }

    public class Range
    {
        private readonly Worksheet m_sheet;
        // null stands for the whole sheet (Worksheet.Cells)
        private readonly IXLRange m_range;

        internal Range(Worksheet sheet, IXLRange range)
        {
            m_sheet = sheet;
            m_range = range;
        }

        internal IXLRange XLRange
        {
            get
            {
                return m_range ?? m_sheet.m_ws.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber);
            }
        }

        // Styles are set on the whole range and read from its first cell.
        internal IXLStyle Style
        {
            get
            {
                return m_range == null ? m_sheet.m_ws.Style : m_range.Style;
            }
        }

        internal IXLStyle FirstCellStyle
        {
            get
            {
                return m_range == null ? m_sheet.m_ws.Style : m_range.FirstCell().Style;
            }
        }

        public Range Cells
        {
            get
            {
                return this;
            }
        }

        public int Row
        {
            get
            {
                return m_range == null ? 1 : m_range.RangeAddress.FirstAddress.RowNumber;
            }
        }

        public int Column
        {
            get
            {
                return m_range == null ? 1 : m_range.RangeAddress.FirstAddress.ColumnNumber;
            }
        }

        /// <summary>
        /// Like Excel: one cell gives its value (null when blank), several give an object[,] whose
        /// bounds start at 1. Text comes back as string, numbers as double.
        /// </summary>
        public object Value
        {
            get
            {
                IXLRange range = XLRange;
                int rows = range.RowCount();
                int cols = range.ColumnCount();
                if (rows == 1 && cols == 1)
                {
                    return toObject(range.FirstCell().Value);
                }
                var values = Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
                foreach (IXLCell cell in range.CellsUsed())
                {
                    var address = cell.Address;
                    values.SetValue(toObject(cell.Value),
                        address.RowNumber - range.RangeAddress.FirstAddress.RowNumber + 1,
                        address.ColumnNumber - range.RangeAddress.FirstAddress.ColumnNumber + 1);
                }
                return values;
            }
        }

        public object WrapText
        {
            get
            {
                return FirstCellStyle.Alignment.WrapText;
            }
            set
            {
                Style.Alignment.WrapText = Convert.ToBoolean(value);
                Changed();
            }
        }

        public Interior Interior
        {
            get
            {
                return new Interior(this);
            }
        }

        public Font Font
        {
            get
            {
                return new Font(this);
            }
        }

        /// <summary>
        /// A cell relative to this range, 1-based. Setting stores the value in that cell (a string
        /// is stored as text).
        /// </summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                return new Range(m_sheet, cellAt(RowIndex, ColumnIndex).AsRange());
            }
            set
            {
                cellAt(RowIndex, ColumnIndex).Value = XLCellValue.FromObject(value);
                Changed();
            }
        }

        /// <summary>Only xlCellTypeLastCell: the bottom-right cell of the sheet's used area, A1 when the sheet is empty.</summary>
        public Range SpecialCells(XlCellType Type)
        {
            IXLWorksheet ws = m_sheet.m_ws;
            IXLRange used = ws.RangeUsed(XLCellsUsedOptions.All);
            IXLCell last = used == null ? ws.Cell(1, 1) : used.LastCell();
            return new Range(m_sheet, last.AsRange());
        }

        internal void Changed()
        {
            m_sheet.m_book.Saved = false;
        }

        private IXLCell cellAt(object rowIndex, object columnIndex)
        {
            return m_sheet.m_ws.Cell(Row + Convert.ToInt32(rowIndex) - 1, Column + Convert.ToInt32(columnIndex) - 1);
        }

        private static object toObject(XLCellValue value)
        {
            switch (value.Type)
            {
                case XLDataType.Blank:
                    return null;
                case XLDataType.Boolean:
                    return value.GetBoolean();
                case XLDataType.Number:
                    return value.GetNumber();
                case XLDataType.Text:
                    return value.GetText();
                case XLDataType.DateTime:
                    return value.GetDateTime();
                case XLDataType.TimeSpan:
                    return value.GetUnifiedNumber();
                default:
                    return value.ToString();
            }
        }

        // Excel's colour numbers are OLE colours: red in the low byte, then green, then blue.
        internal static XLColor FromOle(object color)
        {
            int ole = Convert.ToInt32(color);
            return XLColor.FromArgb(ole & 0xFF, (ole >> 8) & 0xFF, (ole >> 16) & 0xFF);
        }

        internal static int ToOle(XLColor color)
        {
            var c = color.Color;
            return c.R | (c.G << 8) | (c.B << 16);
        }
    }

    public class Interior
    {
        private readonly Range m_owner;

        internal Interior(Range owner)
        {
            m_owner = owner;
        }

        public object Color
        {
            get
            {
                return Range.ToOle(m_owner.FirstCellStyle.Fill.BackgroundColor);
            }
            set
            {
                m_owner.Style.Fill.BackgroundColor = Range.FromOle(value);
                m_owner.Changed();
            }
        }
    }

    public class Font
    {
        private readonly Range m_owner;

        internal Font(Range owner)
        {
            m_owner = owner;
        }

        public object Color
        {
            get
            {
                return Range.ToOle(m_owner.FirstCellStyle.Font.FontColor);
            }
            set
            {
                m_owner.Style.Font.FontColor = Range.FromOle(value);
                m_owner.Changed();
            }
        }

        public object Bold
        {
            get
            {
                return m_owner.FirstCellStyle.Font.Bold;
            }
            set
            {
                m_owner.Style.Font.Bold = Convert.ToBoolean(value);
                m_owner.Changed();
            }
        }
    }
}

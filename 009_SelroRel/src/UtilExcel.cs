using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using _Excel = Microsoft.Office.Interop.Excel;

namespace SelroRel
{
    public class UtilExcel
    {
        private string m_filePath = "";
        private Workbook m_Book;
        private Application m_excelApp;
        private Worksheet m_Sheet;
        private List<string> m_sheetNames = new List<string>();
        private int m_lastRow;
        private string m_parseError = "";
        private List<string> m_header;

        public List<string> Header
        {
            get
            {
                return m_header;
            }
        }

        public string FilePath
        {
            get
            {
                return m_filePath;
            }
        }


        public UtilExcel(string filePath)
        {
            this.initializeExcel(filePath);

        }

        public UtilExcel()
        {
            m_filePath = "";
            m_sheetNames = new List<string>();
            m_parseError = "";
            var missing = Missing.Value;
            m_filePath = "";
            // Starts a hidden Excel instance with a new blank workbook, for the SaveDataAndExit
            // paths. m_lastRow and the sheet names are not filled here.
            m_excelApp = new Application();
            m_excelApp.Visible = false;  // if your wanna visible excel initilaition
            m_Book = m_excelApp.Workbooks.Add(missing);
            m_Sheet = (Worksheet)m_Book.Worksheets.get_Item(1);


        }

        private void initializeExcel(string filePath)
        {
            m_filePath = filePath;
            //Get Application object.
            m_excelApp = new Application();
            m_excelApp.Visible = false;  // if your wanna visible excel initilaition
            //Get a new workbook.
            m_Book = m_excelApp.Workbooks.Open(m_filePath);

            foreach (_Excel.Worksheet sheet in m_Book.Sheets)
            {
                m_sheetNames.Add(sheet.Name);
            }
            //sheet to work with... indexed 1-based...
            m_Sheet = (Worksheet)m_Book.Sheets[1];
            // Stored on open. GetData queries the last cell again instead of using this value.
            m_lastRow = m_Sheet.Cells.SpecialCells(XlCellType.xlCellTypeLastCell).Row;
        }

        /// <summary>
        /// Sets up a datatable with schema and then loads in the data based on what is on your excel sheet. 
        /// It attempts to handle all columns and rows as strings.
        /// Fill header with excel's 1st row to be used to identify fields being stored in the data table
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DataTable GetData(string tableName)
        {
            // The last cell of the used area. Its row and column bound every read below, so
            // trailing blank cells that Excel still counts as used become empty-string cells or
            // empty rows.
            _Excel.Range last = m_Sheet.Cells.SpecialCells(XlCellType.xlCellTypeLastCell);
            int lastRow = last.Row;
            int lastColumn = last.Column;


            DataSet ds = new DataSet();
            string lastColIndex = getColumnName(lastColumn);

            // Reads A1 to the last used column of row 1 as a 2-D object array whose bounds start
            // at 1, which is why getRowValues reads GetValue(1, i). With a single used column
            // Value returns the one cell's value rather than an array.
            object values = m_Sheet.get_Range("A1", lastColIndex + 1).Cells.Value;
            m_header = getRowValues(values, lastColumn).ToList(); // 1st Row is only considered as header...
            //load columns based on the first row of the spreadsheet
            DataTable dt = ds.Tables.Add(tableName);
            // Column names come straight from the header cells. A repeated or empty header text
            // makes Columns.Add throw, because DataTable column names must be unique.
            foreach (string columnName in m_header)
            {
                dt.Columns.Add(columnName, typeof(string));
            }

            //watch for i - you skip first row...
            for (int i = 2; i <= lastRow; i++)
            {
                values = m_Sheet.get_Range("A" + i.ToString(), lastColIndex + i.ToString()).Cells.Value;
                var curRow = getRowValues(values, lastColumn);
                var row = dt.NewRow();
                // Every cell arrives as a string, empty for blank cells, so the row has exactly as
                // many values as the table has columns.
                row.ItemArray = curRow;
                dt.Rows.Add(row);

            }
            return dt;
        }

        public bool SaveDataAndExit(string fileName, DataTable dt, out string error)
        {
            error = "";
            try
            {
                // The header uses the caption, falling back to the column name when the caption is
                // blank.
                var firstRow = new string[dt.Columns.Count];
                for (int i = 0; i < firstRow.Count(); i++)
                {
                    var caption = dt.Columns[i].Caption;
                    firstRow[i] = string.IsNullOrWhiteSpace(caption) ? dt.Columns[i].ColumnName : caption;


                }
                this.setFirstRow(firstRow);
                m_Sheet.Cells.WrapText = true;
                for (int rowIndex = 0; rowIndex <= dt.Rows.Count - 1; rowIndex++)
                {
                    for (int colIndex = 0; colIndex <= dt.Columns.Count - 1; colIndex++)
                    {
                        string val = dt.Rows[rowIndex].ItemArray[colIndex].ToString();
                        // Sheet cells are 1-based and row 1 holds the header, hence +2 and +1.
                        // DBNull values are written as empty strings.
                        m_Sheet.Cells[rowIndex + 2, colIndex + 1] = val;
                    }
                }

                saveBook(fileName);
                return true;
            }
            catch (Exception ex)
            {
                error = OutputLog.PROCESS_EXCEPTION("Excel Save", ex, false);
                return false;
            }
        }

        public bool SaveDataAndExit(string fileName, List<ComponentEntity> apps, bool newLineInFields, out string error)
        {
            error = "";
            // Multi-valued properties are joined with this separator. The line-break form relies
            // on WrapText so that each value shows on its own line.
            string separator = newLineInFields ? ";\r\n" : "; ";
            try
            {
                // The first entity supplies the realm and the header for all rows. An empty list
                // throws here, and the catch turns that into the error text.
                Realm realm = apps[0].EntityRealm;
                var firstRow = apps[0].PropertyNamesExt(realm).ToArray();
                this.setFirstRow(firstRow);

                int numCols = firstRow.Count();
                m_Sheet.Cells.WrapText = true;

                for (int rowIndex = 0; rowIndex < apps.Count; rowIndex++)
                {
                    var fields = apps[rowIndex].PropertyListExt(realm, separator, ":");

                    for (int colIndex = 0; colIndex < numCols; colIndex++)
                    {
                        // Assumes each entity's property list has at least as many entries as the
                        // first entity's header. A shorter list throws and aborts the save part
                        // way through.
                        m_Sheet.Cells[rowIndex + 2, colIndex + 1] = fields[colIndex];
                    }
                }

                saveBook(fileName);
                return true;
            }
            catch (Exception ex)
            {
                error = OutputLog.PROCESS_EXCEPTION("Excel Save", ex, false);
                return false;
            }
        }
        private void setFirstRow(string[] firstRow)
        {
            // Styles only as many header cells as there are names. An empty array would make the
            // range end at column 0.
            _Excel.Range range = m_Sheet.get_Range(m_Sheet.Cells[1, 1], m_Sheet.Cells[1, firstRow.Length]);
            range.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.DarkTurquoise);
            range.Font.Color = ColorTranslator.ToOle(Color.White);
            range.Font.Bold = true;
            for (int i = 0; i < firstRow.Count(); i++)
            {
                m_Sheet.Cells[1, i + 1] = firstRow[i];
            }
        }
        private void saveBook(string fileName)
        {
            var missing = Missing.Value;
            m_Book.DoNotPromptForConvert = true;  //must be set to use XlFileFormat to save without a dialog
            m_Book.CheckCompatibility = false;   //must be set to use XlFileFormat to save without a dialog
            m_Book.Application.DisplayAlerts = false; //must be set to use XlFileFormat to save without a dialog
            // Saves in xlsx format whatever the fileName extension, so the name should end in
            // .xlsx.
            m_Book.SaveAs(fileName, XlFileFormat.xlOpenXMLWorkbook, missing, missing, missing, missing, XlSaveAsAccessMode.xlNoChange, missing, missing, missing, missing, missing);

            bool saveChanges = true;
            // The workbook is closed after saving, but the Excel process stays running until
            // CloseExcel quits it.
            m_Book.Close(saveChanges, missing, missing);
        }

        /// <summary>
        /// This method returns a row from a excel spreadsheet and resizes array to column count.
        /// </summary>
        /// <param name="excelRow">Excel Row to be processed.</param>
        /// <param name="lastColIndex">Index of the Last Column in the row.</param>
        /// <returns>String Array</returns>
        private string[] getRowValues(object excelRow, int lastColIndex)
        {
            string[] rowValues = new string[lastColIndex];
            for (int i = 1; i <= lastColIndex; i++)
            {
                object obj = excelRow is Array row ? row.GetValue(1, i) : excelRow;
                if (obj != null)
                {
                    rowValues[i - 1] = obj.ToString();
                }
                else
                {
                    rowValues[i - 1] = "";
                }
            }

            return rowValues;
        }

        /// <summary>
        /// this method converts indexed to be used as column value for range.
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <returns>string representing column referenced by the index</returns>
        private static string getColumnName(int columnIndex)
        {
            if (columnIndex < 0)
            {
                throw new ArgumentOutOfRangeException("columnIndex", "Excel column index must be > 0!");
            }

            int dividend = columnIndex;
            string columnName = String.Empty;
            int modulo;

            while (dividend > 0)
            {
                // Bijective base-26 without a zero digit, so the remainder is taken on dividend-1.
                // For example 28 gives modulo 1 ('B'), then (28-1)/26 = 1 gives 'A', so "AB"; 26
                // gives modulo 25 ('Z') and then 0, so "Z". An index of 0 passes the guard and
                // returns an empty string.
                modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo) + columnName;
                dividend = ((dividend - modulo) / 26);
            }

            return columnName;
        }

        // The Excel stand-in (stubs/Excel) hands out plain objects, which ReleaseComObject refuses.
        private static void releaseCom(object o)
        {
            if (Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
        }

        public void CloseExcel()
        {
            // Marked as saved so that closing does not prompt. Each sheet and the workbook are
            // released before Quit so that the Excel process can exit.
            m_Book.Saved = true;
            foreach (_Excel.Worksheet sheet in m_Book.Sheets)
            {
                releaseCom(sheet);
            }

            releaseCom(m_Book.Sheets);
            releaseCom(m_Book);
            releaseCom(m_excelApp.Workbooks);
            m_excelApp.Quit();
            releaseCom(m_excelApp);

        }


        static void schemaValidationCallback(object sender, ValidationEventArgs args)
        {
            if (args.Severity == XmlSeverityType.Warning) Console.Write("WARNING: ");
            else if (args.Severity == XmlSeverityType.Error) Console.Write("ERROR: ");
        }

        private void ShowCompileErrors(object sender, ValidationEventArgs args)
        {
            m_parseError += "::" + args.Message + "\r\n";
        }

    }
}

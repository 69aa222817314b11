using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using ClosedXML.Excel;
using SelroRel;
using SyraRa;
using Xunit;

/// <summary>
/// SelroRel's spreadsheet work (UtilExcel, ExcelReconciler, the add-on properties of ApplEntity)
/// through the Excel stand-in, on databases saved by SelroRel.
/// </summary>
public class SpreadsheetTests : System.IDisposable
{
    // The layout of a DataSet's schema (and of an Excel xml map): the row element sits at depth 2
    // and carries the merge fields once enriched, its columns at depth 4 are the properties.
    const string PortfolioXsd = @"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema id=""NewDataSet"" xmlns="""" xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
  <xs:element name=""NewDataSet"">
    <xs:complexType>
      <xs:choice minOccurs=""0"" maxOccurs=""unbounded"">
        <xs:element name=""Portfolio"">
          <xs:complexType>
            <xs:sequence>
              <xs:element name=""Application"" type=""xs:string"" minOccurs=""0"" />
              <xs:element name=""Unit"" type=""xs:string"" minOccurs=""0"" />
              <xs:element name=""Description"" type=""xs:string"" minOccurs=""0"" />
              <xs:element name=""Owner"" type=""xs:string"" minOccurs=""0"" />
              <xs:element name=""Yearly_x0020_Cost"" type=""xs:string"" minOccurs=""0"" />
            </xs:sequence>
          </xs:complexType>
        </xs:element>
      </xs:choice>
    </xs:complexType>
  </xs:element>
</xs:schema>";

    static Dictionary<string, string> mergeFields() => new Dictionary<string, string> {
        { "soascape:Name", "Application" }, { "soascape:BusinessUnit", "Unit" }, { "soascape:Description", "Description" } };

    string m_dir;

    // the add-on properties are static: leave none behind for the other tests
    public void Dispose()
    {
        ApplEntity.DisplayAddOnProperties = false;
        ApplEntity.InitializeAddOnProperties();
        OutputLog.CLOSE_LOG();
    }

    string newDir()
    {
        m_dir = Path.Combine(Path.GetTempPath(), "spreadsheet-" + Path.GetRandomFileName());
        Directory.CreateDirectory(m_dir);
        OutputLog.CLOSE_LOG();
        OutputLog.OPEN_LOG("Spreadsheet", m_dir);
        return m_dir;
    }

    /// <summary>What was logged since newDir.</summary>
    string logText()
    {
        OutputLog.CLOSE_LOG();
        string text = string.Join("\n", Directory.GetFiles(m_dir, "Spreadsheet*.txt").Select(File.ReadAllText));
        OutputLog.OPEN_LOG("Spreadsheet", m_dir);
        return text;
    }

    static void save()
    {
        var dbUtil = new UtilDB(SoaBrowser.ConnectionString);
        bool saved = SoaBrowserProxy.SaveEntireDB(dbUtil, out string err, true);
        dbUtil.Dispose();
        Assert.True(saved, err);
    }

    /// <summary>
    /// The sample model (Sales: Billing, Shop) with the composite Suite over Billing and the unit
    /// Finance with Ledger, saved and loaded back.
    /// </summary>
    string savedModel()
    {
        string file = Path.Combine(newDir(), "model.db");
        Assert.True(SoaBrowserProxy.CreateNewDB(file, "Acme"));
        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);
        var m = new SampleModel(true);
        SoaBrowser.AddCompositeAppl("Suite", "", m.Bu, m.Provider);
        SoaBrowser.AddApplication(SoaBrowser.AddBusinessUnit(m.Org, "Finance"), "Ledger");
        save();
        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);
        return file;
    }

    static BusinessUnitEntity unit(string name) => SoaBrowser.AllBusinessUnits.Single(b => b.Name == name);
    static ApplEntity app(string name) => SoaBrowser.AllApplications.Single(a => a.Name == name);

    static XmlSchema enrichedSchema(Dictionary<string, string> merge = null)
    {
        XmlSchema schema = ExcelReconciler.LoadXMLSchema(PortfolioXsd);
        ExcelReconciler.InitializeAndEnrichSchema(schema, merge ?? mergeFields());
        return schema;
    }

    /// <summary>A sheet written by ClosedXML itself, row 1 the header.</summary>
    string writeSheet(string name, params object[][] rows)
    {
        string path = Path.Combine(m_dir, name);
        using (var book = new XLWorkbook())
        {
            var ws = book.Worksheets.Add("Portfolio");
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != null) ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            book.SaveAs(path);
        }
        return path;
    }

    static DataTable readSheet(string path)
    {
        var excel = new UtilExcel(path);
        DataTable dt = excel.GetData("Portfolio");
        excel.CloseExcel();
        return dt;
    }

    static XmlDocument addOnXml(string owner, string cost)
    {
        var doc = new XmlDocument();
        doc.LoadXml("<Portfolio><Owner>" + owner + "</Owner><Yearly_x0020_Cost>" + cost + "</Yearly_x0020_Cost></Portfolio>");
        return doc;
    }

    [Fact]
    public void ExportsTheApplicationsOfABusinessUnitWithTheirProperties()
    {
        string file = savedModel();
        Assert.True(ApplEntity.ProcessPropertySchema(enrichedSchema()));
        Assert.True(app("Billing").SetAddOnPropertiesXml(addOnXml("Alice", "12000")));
        app("Billing").Description = "Invoices the customers";
        save();
        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);

        string xlsx = Path.Combine(m_dir, "sales.xlsx");
        ApplEntity.DisplayAddOnProperties = true;
        try
        {
            var apps = unit("Sales").Applications.Cast<ComponentEntity>().ToList();
            Assert.True(new UtilExcel().SaveDataAndExit(xlsx, apps, false, out string error), error);
        }
        finally
        {
            ApplEntity.DisplayAddOnProperties = false;
        }

        using (var book = new XLWorkbook(xlsx))
        {
            var ws = book.Worksheet(1);
            Assert.Equal(new[] { "Name", "Business Unit", "Description", "Owner", "Yearly Cost" },
                Enumerable.Range(1, 5).Select(c => ws.Cell(1, c).GetText()));
            Assert.True(ws.Cell(1, 1).Style.Font.Bold);
            Assert.Equal(System.Drawing.Color.DarkTurquoise.ToArgb() & 0xFFFFFF, ws.Cell(1, 5).Style.Fill.BackgroundColor.Color.ToArgb() & 0xFFFFFF);
            Assert.Equal(3, ws.LastRowUsed().RowNumber());
            Assert.Equal(new[] { "Billing", "Sales", "Invoices the customers", "Alice", "12000" },
                Enumerable.Range(1, 5).Select(c => ws.Cell(2, c).GetText()));
            // Shop has no values: empty property cells
            Assert.Equal(new[] { "Shop", "Sales", "", "", "" },
                Enumerable.Range(1, 5).Select(c => ws.Cell(3, c).GetString()));
            Assert.True(ws.Cell(2, 3).Style.Alignment.WrapText);
        }

        // and UtilExcel reads its own export back
        DataTable back = readSheet(xlsx);
        Assert.Equal(new[] { "Name", "Business Unit", "Description", "Owner", "Yearly Cost" }, back.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(2, back.Rows.Count);
        Assert.Equal(new object[] { "Billing", "Sales", "Invoices the customers", "Alice", "12000" }, back.Rows[0].ItemArray);
    }

    [Fact]
    public void ReadsASheetBackIntoATable()
    {
        newDir();
        string xlsx = writeSheet("in.xlsx",
            new object[] { "Application", "Unit", "Yearly Cost" },
            new object[] { "Billing", "Sales", 12000 },
            new object[] { "Ledger", null, 750.5 },
            new object[] { "Shop", "Sales", null });

        var excel = new UtilExcel(xlsx);
        DataTable dt = excel.GetData("Portfolio");
        Assert.Equal(new[] { "Application", "Unit", "Yearly Cost" }, excel.Header);
        Assert.Equal(Path.GetFullPath(xlsx), Path.GetFullPath(excel.FilePath));
        excel.CloseExcel();

        Assert.Equal("Portfolio", dt.TableName);
        Assert.Equal(new[] { "Application", "Unit", "Yearly Cost" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.All(dt.Columns.Cast<DataColumn>(), c => Assert.Equal(typeof(string), c.DataType));
        Assert.Equal(3, dt.Rows.Count);
        Assert.Equal(new object[] { "Billing", "Sales", "12000" }, dt.Rows[0].ItemArray);
        Assert.Equal(new object[] { "Ledger", "", 750.5.ToString() }, dt.Rows[1].ItemArray);
        Assert.Equal(new object[] { "Shop", "Sales", "" }, dt.Rows[2].ItemArray);

        // a sheet of one column
        DataTable single = readSheet(writeSheet("one.xlsx", new object[] { "Application" }, new object[] { "Billing" }));
        Assert.Equal("Application", single.Columns.Cast<DataColumn>().Single().ColumnName);
        Assert.Equal(new object[] { "Billing" }, single.Rows.Cast<DataRow>().Single().ItemArray);

        // a table saved through UtilExcel reads back the same, headed by the captions
        var table = new DataTable("Costs");
        table.Columns.Add("app").Caption = "Application";
        table.Columns.Add("cost");
        table.Rows.Add("Billing", "12000");
        table.Rows.Add("Shop", null);
        string saved = Path.Combine(m_dir, "table.xlsx");
        var writer = new UtilExcel();
        Assert.True(writer.SaveDataAndExit(saved, table, out string error), error);
        writer.CloseExcel();
        DataTable back = readSheet(saved);
        Assert.Equal(2, back.Rows.Count);
        Assert.Equal(new[] { "Application", "cost" }, back.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(new object[] { "Billing", "12000" }, back.Rows[0].ItemArray);
        Assert.Equal(new object[] { "Shop", "" }, back.Rows[1].ItemArray);
    }

    [Fact]
    public void MergesSheetPropertiesIntoTheModelAndLoadsThemBack()
    {
        string file = savedModel();
        string xlsx = writeSheet("portfolio.xlsx",
            new object[] { "Application", "Unit", "Description", "Owner", "Yearly Cost" },
            new object[] { "Suite", "Sales", "Billing suite", "Alice", 12000 },
            new object[] { "Ledger", "Finance", "General ledger", "Bob", 800 },
            new object[] { "Ghost", "Nowhere", "", "Eve", 1 });
        DataTable dt = readSheet(xlsx);

        XmlSchema schema = enrichedSchema();
        Assert.True(ExcelReconciler.IdentifyBusinessUnits);
        XmlDocument doc = ExcelReconciler.GetXmlDocument(dt, schema);
        Assert.NotNull(doc);
        Assert.Equal(3, doc.DocumentElement.ChildNodes.Count);
        Assert.Equal(new Dictionary<string, string>(mergeFields()), ApplEntity.MergeProperties);
        Assert.Equal(new[] { "Owner", "Yearly_x0020_Cost" }, ApplEntity.AddOnPropNamesPurged);
        Assert.Equal(new[] { "Owner", "Yearly Cost" }, ApplEntity.AddOnPropHeadersPurged);

        var sales = ExcelReconciler.CreateApplArray(unit("Sales"), doc);
        Assert.Equal(new[] { System.Tuple.Create("Suite", "Billing suite") }, sales);
        var finance = ExcelReconciler.CreateApplArray(unit("Finance"), dt);
        Assert.Equal(new[] { System.Tuple.Create("Ledger", "General ledger", 1) }, finance);
        Assert.Equal(new[] { "Suite", "Ledger", "Ghost" }, ExcelReconciler.CreateApplArray(SoaBrowser.HomeOrganization, dt).Select(t => t.Item1));

        // rows of composites, then rows of applications
        Assert.True(ExcelReconciler.MergePropertyData(doc, schema));
        Assert.True(ExcelReconciler.MergePropertyData(dt, schema));
        Assert.Contains("Nowhere", logText());
        Assert.Equal(new[] { "Alice", "12000" }, app("Billing").ArchiProperties);
        save();

        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);
        Assert.True(ApplEntity.HasAddOnProperties);
        Assert.Equal(new Dictionary<string, string>(mergeFields()), ApplEntity.MergeProperties);
        Assert.Equal(new[] { "Owner", "Yearly Cost" }, ApplEntity.AddOnPropHeadersPurged);
        var suite = SoaBrowser.AllComposites.Single(c => c.Name == "Suite");
        Assert.Equal("Billing suite", suite.Description);
        Assert.Equal(new[] { "Alice", "12000" }, suite.ArchiProperties);
        Assert.Equal(new[] { "Alice", "12000" }, app("Billing").ArchiProperties);
        Assert.Equal(new[] { "Bob", "800" }, app("Ledger").ArchiProperties);
        Assert.Equal("General ledger", app("Ledger").Description);
        // the save gives every application all add-on properties, empty where none was merged
        Assert.Equal(new[] { "", "" }, app("Shop").ArchiProperties);
        Assert.DoesNotContain(SoaBrowser.AllApplications, a => a.Name == "Ghost");
    }

    [Fact]
    public void SheetWithoutTheExpectedColumnsIsRefused()
    {
        string file = savedModel();
        string xlsx = writeSheet("other.xlsx",
            new object[] { "Title", "Notes" },
            new object[] { "Billing", "nothing to merge" });
        DataTable dt = readSheet(xlsx);
        XmlSchema schema = enrichedSchema();

        XmlDocument doc = ExcelReconciler.GetXmlDocument(dt, schema);
        Assert.NotNull(doc);
        Assert.Null(ExcelReconciler.CreateApplArray(unit("Sales"), doc));
        Assert.Null(ExcelReconciler.CreateApplArray(SoaBrowser.HomeOrganization, dt));
        Assert.Null(ExcelReconciler.CreateApplArray(unit("Sales"), dt));
        Assert.False(ExcelReconciler.MergePropertyData(doc, schema));
        Assert.False(ExcelReconciler.MergePropertyData(dt, schema));
        Assert.Contains("Missing 'Name' field (Application)", logText());
        Assert.Null(app("Billing").ArchiProperties);
        Assert.Equal("", app("Billing").Description ?? "");
    }

    [Fact]
    public void InvalidSchemaIsRefused()
    {
        savedModel();
        var dt = new DataSet().Tables.Add("Portfolio");
        dt.Columns.Add("Application");
        dt.Rows.Add("Billing");

        // not a schema at all
        Assert.ThrowsAny<System.Exception>(() => ExcelReconciler.LoadXMLSchema("<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element>"));
        Assert.False(ApplEntity.ProcessPropertySchema("<portfolio/>"));
        Assert.False(ApplEntity.ProcessPropertySchema((XmlSchema)null));

        // a schema, but flat: no row element with property columns
        XmlSchema flat = ExcelReconciler.LoadXMLSchema(@"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
  <xs:element name=""Application"" type=""xs:string"" />
</xs:schema>");
        ExcelReconciler.InitializeAndEnrichSchema(flat, mergeFields());
        Assert.False(ApplEntity.ProcessPropertySchema(flat));
        Assert.Null(ExcelReconciler.GetXmlDocument(dt, flat));
        Assert.False(ExcelReconciler.MergePropertyData(dt, flat));
        Assert.False(ApplEntity.HasAddOnProperties);

        // the portfolio schema without its merge fields (not enriched)
        XmlSchema bare = ExcelReconciler.LoadXMLSchema(PortfolioXsd);
        Assert.Null(ExcelReconciler.GetXmlDocument(dt, bare));
        Assert.Contains("soascape:Name", logText());
    }
}

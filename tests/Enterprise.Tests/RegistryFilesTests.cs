using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using SelroRel;
using SyraRa;
using Xunit;

/// <summary>
/// RegistryAccess.Anonymize on a small registry export folder, and UtilZip's password zips.
/// </summary>
public class RegistryFilesTests
{
    const string wsdlNs = "http://schemas.xmlsoap.org/wsdl/";
    const string soapNs = "http://schemas.xmlsoap.org/wsdl/soap/";

    static string newDir(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "registryfiles-" + Path.GetRandomFileName(), name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    static void write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// The code reports its failures in a MessageBox; a WinForms timer on the calling thread closes
    /// each box while it runs, and the number of boxes is returned.
    /// </summary>
    static int closingMessageBoxes(Action act)
    {
        int shown = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                shown++;
                f.Close();
            }
        };
        timer.Start();
        try { act(); }
        finally { timer.Stop(); timer.Dispose(); }
        return shown;
    }

    static string wsdl(string name, string ns, string service, string operation, string address)
    {
        string svc = service == null ? "" :
            $"<wsdl:service name='{service}'><wsdl:port name='{service}Soap' binding='tns:{operation}Binding'><soap:address location='{address}'/></wsdl:port></wsdl:service>";
        return $@"<?xml version='1.0' encoding='utf-8'?>
<wsdl:definitions name='{name}' targetNamespace='{ns}' xmlns:tns='{ns}' xmlns:wsdl='{wsdlNs}' xmlns:soap='{soapNs}' xmlns:s='http://www.w3.org/2001/XMLSchema'>
  <wsdl:message name='{operation}Request'><wsdl:part name='body' type='s:string'/></wsdl:message>
  <wsdl:portType name='{operation}Port'><wsdl:operation name='{operation}'><wsdl:input message='tns:{operation}Request'/></wsdl:operation></wsdl:portType>
  <wsdl:binding name='{operation}Binding' type='tns:{operation}Port'>
    <soap:binding transport='http://schemas.xmlsoap.org/soap/http'/>
    <wsdl:operation name='{operation}'><soap:operation soapAction='{ns}/{operation}'/><wsdl:input><soap:body use='literal'/></wsdl:input></wsdl:operation>
  </wsdl:binding>
  {svc}
</wsdl:definitions>";
    }

    /// <summary>
    /// The five sample files that Anonymize loads: a schema, a WSDL with and one without a service,
    /// the index stylesheet and the zip that stands in for every archive.
    /// </summary>
    static string writeSamples(string samples)
    {
        write(Path.Combine(samples, "sample.xsd"),
            "<?xml version='1.0'?><xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:sample'><xs:element name='SampleElement' type='xs:string'/></xs:schema>");
        write(Path.Combine(samples, "sample1.wsdl"), wsdl("SampleDefs", "urn:sample", "SampleService", "SampleOp", "http://example.org/sample/SampleService.asmx"));
        write(Path.Combine(samples, "sample2.wsdl"), wsdl("SampleDefs2", "urn:sample2", null, "SampleOp2", null));
        write(Path.Combine(samples, "index2html.xsl"),
            @"<?xml version='1.0'?>
<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:template match='/service'>
    <html><body><h1><xsl:value-of select='name'/></h1><p class='pm'><xsl:value-of select='policyManagerPath'/></p>
    <p class='rp'><xsl:value-of select='resolutionPath'/></p><p class='ep'><xsl:value-of select='protectedEndpoint'/></p></body></html>
  </xsl:template>
</xsl:stylesheet>");
        string content = Path.Combine(samples, "zipcontent");
        write(Path.Combine(content, "sample.txt"), "sample archive");
        string zip = Path.Combine(samples, "sample.zip");
        Assert.True(UtilZip.PackDirectory2(content, null, zip));
        return zip;
    }

    /// <summary>
    /// A registry export: an RSS feed at the root, and under "data" one service folder with its
    /// index, WSDLs, schema, archive and a policy text.
    /// </summary>
    static void writeExport(string export)
    {
        write(Path.Combine(export, "feed.xml"), @"<?xml version='1.0'?>
<rss version='2.0'><channel><title>Gateway PROD</title>
<item><title>Billing v3</title><description>ID: 4711 Protected endpoint: http://10.20.30.40/Billing.asmx</description></item>
<item><title>Orders v1</title><description>ID: 4712 Policy manager path: /acme/orders/</description></item>
</channel></rss>");
        write(Path.Combine(export, "readme.txt"), "not an xml file");
        string svc = Path.Combine(export, "data", "Billing");
        write(Path.Combine(svc, "index.xml"), @"<?xml version='1.0'?>
<service><name>Billing</name><policyManagerPath>/acme/finance/</policyManagerPath><resolutionPath>/acme/billing/v3</resolutionPath>
<protectedEndpoint>http://10.20.30.40:8080/Billing.asmx</protectedEndpoint><details><protectedEndpoint>http://10.20.30.41/deep</protectedEndpoint></details></service>");
        write(Path.Combine(svc, "index.html"), "<html><body>/acme/finance/ http://10.20.30.40:8080/Billing.asmx</body></html>");
        write(Path.Combine(svc, "Billing.wsdl"), wsdl("BillingDefs", "urn:acme:billing", "BillingService", "ChargeCard", "http://10.20.30.40:8080/Billing.asmx"));
        write(Path.Combine(svc, "BillingTypes.WSDL"), wsdl("BillingTypes", "urn:acme:billing:types", null, "SecretOp", null));
        write(Path.Combine(svc, "Billing.xsd"),
            "<?xml version='1.0'?><xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='CreditCardNumber' type='xs:string'/></xs:schema>");
        write(Path.Combine(svc, "policy.txt"), "allow 10.20.30.0/24");
        string zipContent = Path.Combine(Path.GetDirectoryName(export), "billingzip");
        write(Path.Combine(zipContent, "Billing.wsdl"), "http://10.20.30.40:8080/Billing.asmx");
        Assert.True(UtilZip.PackDirectory2(zipContent, null, Path.Combine(svc, "Billing.zip")));
    }

    [Fact]
    public void AnonymizeReplacesNamesAndAddressesOfTheRegistryExport()
    {
        string work = newDir("anon");
        string samples = Path.Combine(work, "samples");
        string export = Path.Combine(work, "export");
        string output = Path.Combine(work, "out");
        string sampleZip = writeSamples(samples);
        writeExport(export);
        Directory.CreateDirectory(output);

        int boxes = closingMessageBoxes(() => new RegistryAccess().Anonymize(output, export, samples));

        Assert.Equal(0, boxes);
        string root = Path.Combine(output, "export");
        // the RSS feed: every item description becomes the dummy text, titles stay
        var feed = new XmlDocument();
        feed.Load(Path.Combine(root, "feed.xml"));
        Assert.Equal(new[] { "Billing v3", "Orders v1" }, feed.SelectNodes("rss/channel/item/title").Cast<XmlNode>().Select(n => n.InnerText));
        var descriptions = feed.SelectNodes("rss/channel/item/description").Cast<XmlNode>().Select(n => n.InnerText).ToList();
        Assert.Equal(2, descriptions.Count);
        Assert.All(descriptions, d => Assert.StartsWith("<br/>ID: 29982722<br/>Service:&nbsp;<b>serviceExample</b>", d));
        string feedText = File.ReadAllText(Path.Combine(root, "feed.xml"));
        Assert.DoesNotContain("10.20.30.40", feedText);
        Assert.DoesNotContain("/acme/", feedText);
        Assert.False(File.Exists(Path.Combine(root, "readme.txt")));
        string log = File.ReadAllText(Directory.GetFiles(root, "anonimize*.txt").Single());
        Assert.Contains("> ROOT Directory: " + new DirectoryInfo(export).FullName, log);

        string svc = Path.Combine(root, "data", "Billing");
        // index.xml: the three direct children masked, deeper elements kept; index.html rendered from it
        var index = new XmlDocument();
        index.Load(Path.Combine(svc, "index.xml"));
        Assert.Equal("Billing", index.SelectSingleNode("service/name").InnerText);
        Assert.Equal("/usr/name/", index.SelectSingleNode("service/policyManagerPath").InnerText);
        Assert.Equal("/name/bla/v2.1", index.SelectSingleNode("service/resolutionPath").InnerText);
        Assert.Equal("https://99.99.99.99:443/bla-service/2.1/blaWS", index.SelectSingleNode("service/protectedEndpoint").InnerText);
        Assert.Equal("http://10.20.30.41/deep", index.SelectSingleNode("service/details/protectedEndpoint").InnerText);
        string html = File.ReadAllText(Path.Combine(svc, "index.html"));
        Assert.Contains("<h1>Billing</h1>", html);
        Assert.Contains("/usr/name/", html);
        Assert.Contains("https://99.99.99.99:443/bla-service/2.1/blaWS", html);
        Assert.DoesNotContain("/acme/finance/", html);

        // WSDLs: the sample's content under the original names and namespace
        var billing = new XmlDocument();
        billing.Load(Path.Combine(svc, "Billing.wsdl"));
        var ns = new XmlNamespaceManager(billing.NameTable);
        ns.AddNamespace("wsdl", wsdlNs);
        ns.AddNamespace("soap", soapNs);
        var defs = billing.DocumentElement;
        Assert.Equal("BillingDefs", defs.GetAttribute("name"));
        Assert.Equal("urn:acme:billing", defs.GetAttribute("targetNamespace"));
        Assert.Equal("BillingService", billing.SelectSingleNode("wsdl:definitions/wsdl:service/@name", ns).Value);
        Assert.Equal("http://example.org/sample/SampleService.asmx", billing.SelectSingleNode("//soap:address/@location", ns).Value);
        Assert.Equal("SampleOp", billing.SelectSingleNode("wsdl:definitions/wsdl:portType/wsdl:operation/@name", ns).Value);
        Assert.DoesNotContain("ChargeCard", billing.OuterXml);
        Assert.DoesNotContain("10.20.30.40", billing.OuterXml);
        var types = new XmlDocument();
        types.Load(Path.Combine(svc, "BillingTypes.WSDL"));
        Assert.Equal("BillingTypes", types.DocumentElement.GetAttribute("name"));
        Assert.Equal("urn:acme:billing:types", types.DocumentElement.GetAttribute("targetNamespace"));
        Assert.Null(types.SelectSingleNode("wsdl:definitions/wsdl:service", ns));
        Assert.Equal("SampleOp2", types.SelectSingleNode("wsdl:definitions/wsdl:portType/wsdl:operation/@name", ns).Value);
        Assert.DoesNotContain("SecretOp", types.OuterXml);

        // schema, archive and other files
        string xsd = File.ReadAllText(Path.Combine(svc, "Billing.xsd"));
        Assert.Contains("SampleElement", xsd);
        Assert.DoesNotContain("CreditCardNumber", xsd);
        Assert.Equal(File.ReadAllBytes(sampleZip), File.ReadAllBytes(Path.Combine(svc, "Billing.zip")));
        Assert.Equal("allow 10.20.30.0/24", File.ReadAllText(Path.Combine(svc, "policy.txt")));
        Assert.Equal(new[] { "Billing.wsdl", "Billing.xsd", "Billing.zip", "BillingTypes.WSDL", "index.html", "index.xml", "policy.txt" },
            Directory.GetFiles(svc).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void AnonymizeErrorPathsAreReportedAndStop()
    {
        // missing samples: nothing is written
        string work = newDir("anonerr");
        string export = Path.Combine(work, "export");
        string output = Path.Combine(work, "out");
        writeExport(export);
        Directory.CreateDirectory(output);
        Assert.Equal(1, closingMessageBoxes(() => new RegistryAccess().Anonymize(output, export, Path.Combine(work, "nosamples"))));
        Assert.Empty(Directory.GetFileSystemEntries(output));

        // no "data" folder: the root feed is written, the failure logged, no data tree
        string samples = Path.Combine(work, "samples");
        writeSamples(samples);
        Directory.Delete(Path.Combine(export, "data"), true);
        Assert.Equal(1, closingMessageBoxes(() => new RegistryAccess().Anonymize(output, export, samples)));
        string root = Path.Combine(output, "export");
        Assert.True(File.Exists(Path.Combine(root, "feed.xml")));
        Assert.False(Directory.Exists(Path.Combine(root, "data")));
        string log = File.ReadAllText(Directory.GetFiles(root, "anonimize*.txt").Single());
        Assert.Contains("Processing of the root directory: " + new DirectoryInfo(export).FullName, log);

        // an unreadable index.xml and WSDL are logged, and the other files are still processed
        string svc = Path.Combine(export, "data", "Svc");
        write(Path.Combine(svc, "index.xml"), "");
        write(Path.Combine(svc, "broken.wsdl"), "<notawsdl/>");
        write(Path.Combine(svc, "kept.txt"), "kept");
        string output2 = newDir("out2");
        Assert.Equal(2, closingMessageBoxes(() => new RegistryAccess().Anonymize(output2, export, samples)));
        string root2 = Path.Combine(output2, "export");
        Assert.Equal("kept", File.ReadAllText(Path.Combine(root2, "data", "Svc", "kept.txt")));
        Assert.False(File.Exists(Path.Combine(root2, "data", "Svc", "index.html")));
        Assert.False(File.Exists(Path.Combine(root2, "data", "Svc", "broken.wsdl")));
        string log2 = File.ReadAllText(Directory.GetFiles(root2, "anonimize*.txt").Single());
        Assert.Contains("Processing / saving of index.xml (" + new DirectoryInfo(svc).FullName + ") file failed", log2);
        Assert.Contains("Processing / saving of broken.wsdl", log2);
    }

    /// <summary>
    /// A registry folder with a subfolder and an empty folder, packed with a password.
    /// </summary>
    static string packedRegistry(string work, string password)
    {
        string reg = Path.Combine(work, "registry");
        write(Path.Combine(reg, "index.xml"), "<service><name>Billing</name></service>");
        write(Path.Combine(reg, "wsdl", "Billing.wsdl"), "<definitions name='Billing'/>");
        write(Path.Combine(reg, "wsdl", "xsd", "Billing.xsd"), "<schema/>");
        Directory.CreateDirectory(Path.Combine(reg, "empty"));
        string zip = Path.Combine(work, "registry.zip");
        Assert.True(UtilZip.PackDirectory(reg, password, zip, out List<string> messages), string.Join("\n", messages));
        Assert.Empty(messages);
        return zip;
    }

    [Fact]
    public void PackedRegistryIsListedReadAndUnpackedWithItsPassword()
    {
        string work = newDir("zip");
        string zip = packedRegistry(work, "s3cret");

        using (var zf = new ZipFile(zip))
            Assert.All(zf.Cast<ZipEntry>().Where(e => e.IsFile), e => Assert.True(e.IsCrypted, e.Name));

        var files = UtilZip.GetAllEntries(zip, "s3cret", out List<string> dirs);
        Assert.Equal(new[] { "index.xml", "wsdl/Billing.wsdl", "wsdl/xsd/Billing.xsd" }, files.OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new[] { "empty/", "wsdl/", "wsdl/xsd/" }, dirs.OrderBy(n => n, StringComparer.Ordinal));

        RegistryEntry root = UtilZip.GetAllEntries(zip, "PROD", "", "s3cret");
        Assert.Equal("PROD", root.Name);
        Assert.Equal(new[] { "index.xml" }, root.FileChildren.Select(e => e.Name));
        Assert.Equal(new[] { "empty/", "wsdl/" }, root.DirChildren.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
        var wsdlDir = root.DirChildren.Single(e => e.Name == "wsdl/");
        Assert.Equal("wsdl/Billing.wsdl", wsdlDir.FileChildren.Single().Link);
        Assert.Equal("Billing.xsd", wsdlDir.DirChildren.Single().FileChildren.Single().Name);

        Assert.Equal("<definitions name='Billing'/>", UtilZip.ReadFile(zip, "wsdl/Billing.wsdl", "s3cret"));
        using (var zf = new ZipFile(zip))
            Assert.Equal("<schema/>", UtilZip.ReadFile(zf, "wsdl/xsd/Billing.xsd", "s3cret"));

        string unpacked = Path.Combine(work, "unpacked");
        UtilZip.UnpackFile(zip, "s3cret", unpacked);
        Assert.Equal("<service><name>Billing</name></service>", File.ReadAllText(Path.Combine(unpacked, "index.xml")));
        Assert.Equal("<schema/>", File.ReadAllText(Path.Combine(unpacked, "wsdl", "xsd", "Billing.xsd")));

        string extracted = Path.Combine(work, "extracted");
        Directory.CreateDirectory(extracted);
        Assert.True(UtilZip.CheckExtractFile(zip, "wsdl/xsd/Billing.xsd", extracted, "s3cret", out string outPath));
        Assert.Equal(Path.Combine(extracted, "wsdl_xsd_Billing.xsd"), outPath);
        Assert.Equal("<schema/>", File.ReadAllText(outPath));
    }

    [Fact]
    public void ZipErrorPathsAreRefusedOrReported()
    {
        string work = newDir("ziperr");
        string zip = packedRegistry(work, "s3cret");
        OutputLog.CLOSE_LOG();
        OutputLog.OPEN_LOG("RegistryFiles", work);

        // wrong password: reading and unpacking fail, extracting reports false
        Assert.Throws<ZipException>(() => UtilZip.ReadFile(zip, "index.xml", "wrong"));
        Assert.Throws<ZipException>(() => UtilZip.ReadFile(zip, "index.xml", null));
        Assert.Throws<ZipException>(() => UtilZip.UnpackFile(zip, "wrong", Path.Combine(work, "unpackedwrong")));
        string extracted = Path.Combine(work, "extracted");
        Directory.CreateDirectory(extracted);
        Assert.False(UtilZip.CheckExtractFile(zip, "index.xml", extracted, "wrong", out string outPath));
        Assert.Null(outPath);
        Assert.False(File.Exists(Path.Combine(extracted, "index.xml")));

        // missing entries
        using (var zf = new ZipFile(zip))
            Assert.Null(UtilZip.ReadFile(zf, "nothere.xml", "s3cret"));
        Assert.False(UtilZip.CheckExtractFile(zip, "nothere.xml", extracted, "s3cret", out outPath));

        // an existing extracted file is kept
        File.WriteAllText(Path.Combine(extracted, "index.xml"), "older");
        Assert.True(UtilZip.CheckExtractFile(zip, "index.xml", extracted, "s3cret", out outPath));
        Assert.Equal("older", File.ReadAllText(outPath));

        // missing folders
        Assert.False(UtilZip.PackDirectory(Path.Combine(work, "nothere"), "s3cret", Path.Combine(work, "x.zip"), out List<string> messages));
        Assert.Equal("Directory does not exist: " + Path.Combine(work, "nothere"), messages.Single());
        Assert.False(UtilZip.PackDirectory2(Path.Combine(work, "nothere"), "s3cret", Path.Combine(work, "y.zip")));
        Assert.False(File.Exists(Path.Combine(work, "x.zip")));

        // a locked file is left out and reported, the rest is packed
        string reg = Path.Combine(work, "registry");
        string lockedZip = Path.Combine(work, "locked.zip");
        using (File.Open(Path.Combine(reg, "index.xml"), FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.True(UtilZip.PackDirectory(reg, "s3cret", lockedZip, out messages));
        Assert.Equal("File not accessible: " + Path.Combine(reg, "index.xml"), messages.Single());
        var files = UtilZip.GetAllEntries(lockedZip, "s3cret", out _);
        Assert.Equal(new[] { "wsdl/Billing.wsdl", "wsdl/xsd/Billing.xsd" }, files.OrderBy(n => n, StringComparer.Ordinal));

        // an entry pointing outside the target folder is not unpacked
        string evilZip = Path.Combine(work, "evil.zip");
        using (var zos = new ZipOutputStream(File.Create(evilZip)))
        {
            zos.Password = "s3cret";
            foreach (string name in new[] { "../evil.txt", "good.txt" })
            {
                zos.PutNextEntry(new ZipEntry(name));
                var bytes = System.Text.Encoding.UTF8.GetBytes(name);
                zos.Write(bytes, 0, bytes.Length);
            }
        }
        string target = Path.Combine(work, "target");
        UtilZip.UnpackFile(evilZip, "s3cret", target);
        Assert.Equal("good.txt", File.ReadAllText(Path.Combine(target, "good.txt")));
        Assert.Single(Directory.GetFiles(target));
        Assert.False(File.Exists(Path.Combine(work, "evil.txt")));

        // an unreadable archive: the tree stays empty and the failure is logged
        string bad = Path.Combine(work, "bad.zip");
        File.WriteAllText(bad, "not a zip");
        RegistryEntry root = UtilZip.GetAllEntries(bad, "PROD", "", "s3cret");
        Assert.Empty(root.DirChildren);
        Assert.Empty(root.FileChildren);
        OutputLog.CLOSE_LOG();
        string log = string.Join("\n", Directory.GetFiles(work, "*.*").Where(f => !f.EndsWith(".zip")).Select(File.ReadAllText));
        Assert.Contains("Error reading ZIP file (getAllEntriesCommon): " + bad, log);
        Assert.Contains("Extracting \"index.xml\" from \"" + zip + "\" to \"" + extracted + "\" failed.", log);
    }
}

/*
 * Produces an anonymized copy of a registry print-out directory. Anonymize loads sample WSDL, XSD
 * and XSLT files from a samples directory, then creates an output folder named after the input
 * root with a time-stamped log file in it. It rewrites the root's XML feeds and then walks the
 * tree under the root's "data" subdirectory. Each file in that tree goes to a handler chosen by
 * name or extension, which edits sensitive elements, replaces the content with a sample, or copies
 * the file unchanged. Handlers report failures to the shared log stream and a message box and
 * return, so the walk carries on past a bad file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Web.Services.Description;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Collections;


namespace SelroRel
{
    /// <summary>
    /// Summary description for RegistryAccess.
    /// </summary>
    public class RegistryAccess
    {
        /// <summary>
        /// Sample WSDL used for files that declare at least one service; its first service name,
        /// its name and its target namespace are overwritten for each file before writing, so after
        /// a call it holds the values of the last file handled.
        /// </summary>
        private ServiceDescription          sdSample1;
        /// <summary>
        /// Sample WSDL used for files whose description declares no service.
        /// </summary>
        private ServiceDescription          sdSample2;
        /// <summary>
        /// Sample schema written in place of every .xsd file.
        /// </summary>
        private XmlDocument                 xsdSample;
        /// <summary>
        /// Shared by every handler and closed by Anonymize; it is null when the log could not be
        /// created, which is why every write is guarded.
        /// </summary>
        private StreamWriter                logStream;
        /// <summary>
        /// Default samples location; Anonymize replaces it with its samplesPath argument, with a
        /// trailing backslash added, before anything reads it.
        /// </summary>
        private string                      samplesDir = @"C:\R\Layer7\Samples\";
        /// <summary>
        /// Loaded from index2html.xsl by loadSamples and used to render each anonymized index.xml
        /// into index.html.
        /// </summary>
        private System.Xml.Xsl.XslCompiledTransform transform = new System.Xml.Xsl.XslCompiledTransform();

        public RegistryAccess()
        {
        }
        /// <summary>
        /// Creates a text log named from the prefix plus a time-based number in the given directory
        /// and writes an opening line. When creation fails it shows a message box and returns null,
        /// so callers must check the result.
        /// </summary>
        public static StreamWriter  CreateLogFile (DirectoryInfo dirInfo, string logfilePrefix)
        {
            try
            {
                DateTime        minss = new DateTime(2014, 4, 8, 0, 0, 0);
                // File times count 100-nanosecond ticks, so dividing the difference by 100000
                // gives units of 10 ms since the fixed reference moment; a run one second after
                // that moment gives postfix 100. Two runs within the same 10 ms produce the same
                // name, and CreateText then overwrites the earlier file.
                string          postfix = ((DateTime.Now.ToFileTime() - minss.ToFileTime()) / 100000L).ToString();
                string path;
                FileInfo        fileInfo;
                StreamWriter    logStream;

                path = System.IO.Path.Combine (dirInfo.FullName, logfilePrefix + postfix + ".txt");
                fileInfo = new FileInfo (path);

                logStream = fileInfo.CreateText();
                logStream.WriteLine ("Log open " + DateTime.Now.ToLongTimeString());

                return logStream;
            }
            catch (Exception ex) {
                MessageBox.Show("Could not create the log file in: " + dirInfo.FullName + ex.Message.ToString());
            }
            return null;
        }

        #region main method (Anonymize)
        /// <summary>
        /// Hide information which should not be exposed to all soa browser users
        /// </summary>
        /// <param name="baseOutput"> Empty target directory. It will be filled with (changed) copies of the input files/directories.</param>
        /// <param name="rootDir"> The directory with the original files. </param>
        /// <param name="samplesPath"> The samples of the wsdl and xml files, used by this operation. </param>
        public void Anonymize (string baseOutput, string rootDir, string samplesPath)
        {
            DirectoryInfo   rootOutput = null;
            DirectoryInfo   diInputRoot;
            DirectoryInfo   diOutputRoot;
            DirectoryInfo   dirOutput;

            // Sample file names are appended directly to samplesDir, so it needs a trailing
            // separator, e.g. "D:\s" becomes "D:\s\". If any sample fails to load, the method
            // returns before any output is created.
            samplesDir = samplesPath.EndsWith ("\\") ? samplesPath : samplesPath + "\\";
            if (!loadSamples (samplesDir))
                return;
            try {
                diInputRoot = new DirectoryInfo (rootDir);
                diOutputRoot = new DirectoryInfo (baseOutput);

                // Output goes into a subdirectory named after the input root, e.g. input C:\in\reg
                // with base D:\out gives D:\out\reg, and the log file is placed there too.
                dirOutput = diOutputRoot.CreateSubdirectory (diInputRoot.Name);
                logStream = CreateLogFile (dirOutput, "anonimize");

                // Root-level .xml files are rewritten first; the returned "data" directory is then
                // mirrored under a same-named subdirectory of the output folder and walked
                // recursively.
                rootOutput = anonymizeRootDirectory (dirOutput, diInputRoot);
                if (rootOutput == null)
                    return;

                DirectoryInfo important = dirOutput.CreateSubdirectory (rootOutput.Name);
                anonimizeDirectoryTree (important, rootOutput);

            }
            catch (Exception ex)
            {
                string          str = "Failed: " + ex.Message.ToString();

                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
            finally
            {
                // Closing here flushes the log on success, on failure and on the early return
                // after a null root result.
                if (logStream != null)
                    logStream.Close();
            }
        }

        private void createLogFile (DirectoryInfo outputRoot)
        {
            logStream = CreateLogFile (outputRoot, "anonimize");
        }
        #endregion

        // dataDir is expected to be the contents (a set of directories) of a data directory of an api registry print-out
        private DirectoryInfo  anonymizeRootDirectory(DirectoryInfo diOutputRoot, DirectoryInfo root)
        {
            FileInfo[]      fis = null;
            DirectoryInfo[] diss;

            try
            {
                if (logStream != null)
                    logStream.WriteLine("> ROOT Directory: " + root.FullName);

                fis = root.GetFiles ("*.*");
                if (fis == null)
                    return null;

                foreach (FileInfo fi in fis)
                {
                    // Only top-level files with a .xml extension, compared case-insensitively, are
                    // processed here, each as an RSS feed; no other root files are written to the
                    // output.
                    if (fi.Extension.ToLower() != ".xml")
                        continue;
                    if (logStream != null)
                        logStream.WriteLine ("  > " + fi.FullName);
                    anonymizeRSS (diOutputRoot.FullName, root.FullName, fi.Name);
                }

                // Get the important results in the "data" directory under the ROOT directory
                diss = root.GetDirectories ("data");
                if (diss == null)
                    return null;
                // The first match is the directory whose tree Anonymize walks next; any exception
                // on the way is reported by the catch, which returns null so Anonymize stops.
                return diss[0];
            }
            catch (Exception ex)
            {
                string str = "Processing of the root directory: " + root.FullName
                                                            + " (intended output: " + diOutputRoot.FullName
                                                            + ") failed: "+ ex.Message.ToString();

                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
                return null;
            }
        }

        #region computations for the main method; the following 6 methods are heavily hardcoded to the specifics of soascape (Feb 2018, and older I presume)
        /// <summary>
        /// Replaces a WSDL with one of the two samples, keeping only the original's name, its
        /// target namespace and, when present, its first service name. The result is written under
        /// the same file name in targetDir.
        /// </summary>
        private void    anonymizeWSDL (string targetDir, string sourceDir, string fileName)
        {
            ServiceDescription  sd1, sd2;
            string              svcName = "";
            try {
                string              fullName1, fullName2;
                    fullName1 = System.IO.Path.Combine (sourceDir, fileName);
                    fullName2 = System.IO.Path.Combine (targetDir, fileName);

                // Load description from the file
                    sd1 = getServiceDescriptionFile (fullName1);
                    if (sd1.Services.Count > 0) {
                        // If the original ws:service element.name is non-empty, substitute the sample name in the anonymized output
                        svcName = sd1.Services[0].Name;
                        // sd2 refers to the shared sample object itself, so these edits stay on it
                        // across calls; each value that differs between files is reassigned before
                        // every write.
                        sd2 = sdSample1;
                        sd2.Services[0].Name = svcName;
                    } else
                        // or use the sample version; the file structure of WSDLs out of soascape is not always consistent
                        sd2 = sdSample2;

                sd2.Name = sd1.Name;
                sd2.TargetNamespace = sd1.TargetNamespace;
                sd2.Write (fullName2);
            }
            catch (Exception ex)
            {
                string          str = "Processing / saving of " + fileName 
                                                                + " (" + sourceDir
                                                                + ") failed: "+ ex.Message.ToString();
                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
        }

        private void anonymizeRSS(string targetDir, string sourceDir, string fileName)
        {
            // Assigned through InnerText, so this markup is stored as escaped text rather than
            // parsed into elements.
            const string hardcodedDummyContents = "<br/>ID: 29982722<br/>Service:&nbsp;<b>serviceExample</b><br/>Enabled:&nbsp;true<br/>Policy manager path(folder): <b>/xxx/bb/Anonymous/</b><br/>Resolution path: <b>/xx/yyy/service/c1/v1.1</b><br/>Protected endpoint: <b>http://99.99.58.99.99/Webservices/i1.1/WebserviceClasses/serviceExample.asmx</b><br/>Version: 3<br/>Policy version: 34<br/>WS-Security: true<br/>SOAP version: 1.1<br/>SOAP: true<br/>Internal: false<br/>Allowed HTTP methods: POST<br/>Number of WSDL's and XSD's: <b>1</b><br/><a href=\"https://localhost:8443/layer7/data/productie/zips/29982722-exampleService-v3-pv34.zip\" target=\"_blank\">Download<b><br/><a href=\"https://localhost:8443/layer7/data/productie/web/29982722-exampleService-v3-pv34\" target=\"_blank\">View<b>";

            try {
                string          fullNameSource = System.IO.Path.Combine (sourceDir, fileName);
                string          fullNameTarget = System.IO.Path.Combine (targetDir, fileName);

                XmlDocument     xmlDoc = new XmlDocument();
                    xmlDoc.Load (fullNameSource);

                // The path is relative to the document node, so it matches only feeds whose root
                // element is rss; items without a description element keep their content.
                XmlNodeList nodes = xmlDoc.SelectNodes("rss/channel/item");

                foreach (XmlNode node in nodes) {
                    XmlNode descNode = node.SelectSingleNode ("description");
                    if (descNode != null)
                        descNode.InnerText = hardcodedDummyContents;
                }

                xmlDoc.Save (fullNameTarget);
            }
            catch (Exception ex)
            {
                string          str = "Processing / saving of " + fileName 
                                                    + " (" + sourceDir
                                                    + ") failed: "+ ex.Message.ToString();
                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
        }

        /// <summary>
        /// Files with no specific handler are copied unchanged, overwriting any existing target.
        /// </summary>
        private void anonymizeOtherFile(string targetDir, string sourceDir, string fileName)
        {
            try {
                string          fullNameSource = System.IO.Path.Combine (sourceDir, fileName);
                string          fullNameTarget = System.IO.Path.Combine (targetDir, fileName);
                File.Copy (fullNameSource, fullNameTarget, true);
            }
            catch (Exception ex)
            {
                string          str = "Copying of " + fileName 
                                                                + " (" + sourceDir
                                                                + ") failed: "+ ex.Message.ToString();
                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
        }

        /// <summary>
        /// Every zip archive is replaced by the samples directory's sample.zip under the original
        /// file name; the source archive is never read.
        /// </summary>
        private void anonymizeZipFile (string targetDir, string sourceDir, string fileName)
        {
            try {
                string          fullNameSource = System.IO.Path.Combine (samplesDir, "sample.zip");
                string          fullNameTarget = System.IO.Path.Combine (targetDir, fileName);
                File.Copy (fullNameSource, fullNameTarget, true);
            }
            catch (Exception ex)
            {
                string          str = "Copying of sample.zip" 
                                                            + " (" + sourceDir
                                                            + ") failed: "+ ex.Message.ToString();
                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
        }

        /// <summary>
        /// The source schema is ignored; the sample loaded by loadSamples is saved under the
        /// original file name.
        /// </summary>
        private void anonymizeXSD(string targetDir, string sourceDir, string fileName)
        {
            try {
                string          fullNameTarget = System.IO.Path.Combine (targetDir, fileName);

                xsdSample.Save (fullNameTarget);
            }
            catch (Exception ex)
            {
                string          str = "Saving of XSD mock file failed: " + ex.Message.ToString();
                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
        }

        /// <summary>
        /// Sets three endpoint-related child elements of index.xml to fixed values and saves the
        /// file. It then renders the edited document through the loaded XSLT into index.html next
        /// to it.
        /// </summary>
        private void anonymizeIndexXML (string targetDir, string sourceDir, string fileName)
        {
            const string hardcodedPolicyManager = "/usr/name/";
            const string hardcodedResolutionPath = "/name/bla/v2.1";
            const string hardcodedProtectedEndpoint = "https://99.99.99.99:443/bla-service/2.1/blaWS";
            XmlDocument xmlDoc = new XmlDocument();

            try {
                string              fullNameSource = System.IO.Path.Combine (sourceDir, fileName);
                string              fullNameTarget = System.IO.Path.Combine (targetDir, fileName);

                // Load XML definition from the file
                    xmlDoc.Load (fullNameSource);

                // Make adaptions
                XmlElement          rootNode = xmlDoc.DocumentElement;
                if (rootNode == null)
                    throw new ArgumentException ("Missing service node in the file: " + fullNameSource, fileName);
                // Only direct children of the root element are examined, matched by exact,
                // case-sensitive name; nested or differently cased elements keep their values.
                foreach (XmlNode node in rootNode.SelectNodes ("*"))
                {
                    if (node.Name == "policyManagerPath")
                        node.InnerText = hardcodedPolicyManager;
                    else if (node.Name == "resolutionPath")
                        node.InnerText = hardcodedResolutionPath;
                    else if (node.Name == "protectedEndpoint")
                        node.InnerText = hardcodedProtectedEndpoint;
                }

                // Save XML definition to the output XML file
                    xmlDoc.Save (fullNameTarget);
            }
            catch (Exception ex)
            {
                string              str = "Processing / saving of index.xml (" + sourceDir
                                                    + ") file failed: "+ ex.Message.ToString();

                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
                // The HTML step is skipped when the XML could not be loaded or saved, since the
                // rendering works from the edited document.
                return;
            }

            // Make HTML presentation based on repatterned xml
            try 
            {
                // The rendered page is always named index.html in the target directory, whatever
                // the input file was called.
                string              fullNameTarget = System.IO.Path.Combine (targetDir, "index.html");
                XmlWriter           resultWriter = XmlWriter.Create (fullNameTarget);

                transform.Transform ((IXPathNavigable) xmlDoc, resultWriter);
                // Closing the writer flushes the transform output to disk.
                resultWriter.Close();

            }
            catch (Exception ex)
            {
                string              str = "Processing / saving of index.xml (" + sourceDir
                                                            + ") file failed: "+ ex.Message.ToString();

                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
        }

        private void anonymizeIndexHTML (string targetDir, string sourceDir, string fileName)
        {
        }
        #endregion

        #region help methods for the main method
        /// <summary>
        /// Loads sample.xsd, sample1.wsdl, sample2.wsdl and index2html.xsl from dir, which must end
        /// in a separator. Returns false after reporting the first failure, and true only when all
        /// four have loaded.
        /// </summary>
        private bool  loadSamples (string dir)
        {
            try {
            XmlTextReader   reader1, reader2;

                xsdSample = new XmlDocument ();
                xsdSample.Load (dir + "sample.xsd");

                reader1 = new XmlTextReader (dir + "sample1.wsdl");
                sdSample1 = ServiceDescription.Read (reader1);

                reader2 = new XmlTextReader (dir + "sample2.wsdl");
                sdSample2 = ServiceDescription.Read (reader2);

                transform.Load (dir + "index2html.xsl");
                return true;
            }
            catch (Exception ex)
            {
                string              str = "Loading of sample files from " + dir + " failed:  " + ex.Message;
                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
                return false;
            }
        }

        // dataDir is expected to be the important subdirectory created in the RSS processing
        private void  anonimizeDirectoryTree(DirectoryInfo outputRoot, DirectoryInfo root)
        {
            // Mirrors root into outputRoot. Each file goes to the handler chosen by its name or
            // extension, then each subdirectory is created under outputRoot and processed
            // recursively.
            FileInfo[]      fis = null;

            if (logStream != null)
                logStream.WriteLine("> Directory: " + root.FullName);
            try {
                // Only access and missing-directory errors are caught here; fis then stays null
                // and both the files and the subdirectories of this directory are skipped. Any
                // other exception propagates up to Anonymize.
                fis = root.GetFiles("*.*");
            }
            catch (UnauthorizedAccessException ex) {
                string      str = "Getting files from"+ root.FullName + " failed:  " + ex.Message;
                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
            catch (System.IO.DirectoryNotFoundException ex) {
                string      str = "Getting files from"+ root.FullName + " failed:  " + ex.Message;
                if (logStream != null)
                    logStream.WriteLine (str);
                MessageBox.Show (str);
            }
            if (fis != null)
            {
                foreach (FileInfo fi in fis)
                {
                    if (logStream != null)
                        logStream.WriteLine ("  > " + fi.FullName);

                    string         inputFilename = fi.Name;
                    // Exact names are checked before extensions, so index.xml goes to its own
                    // handler while other .xml files fall through to a plain copy. Both sides are
                    // lowercased, so e.g. Service.WSDL matches ".wsdl".
                    if (inputFilename.ToLower() == "index.xml")
                        anonymizeIndexXML (outputRoot.FullName, root.FullName, inputFilename);
                    else if (inputFilename.ToLower() == "index.html")
                        anonymizeIndexHTML (outputRoot.FullName, root.FullName, inputFilename);
                    else if (fi.Extension.ToLower() == ".wsdl")
                        anonymizeWSDL (outputRoot.FullName, root.FullName, inputFilename);
                    else if (fi.Extension.ToLower() == ".xsd")
                        anonymizeXSD (outputRoot.FullName, root.FullName, inputFilename);
                    else if (fi.Extension.ToLower() == ".zip")
                        anonymizeZipFile (outputRoot.FullName, root.FullName, inputFilename);
                    else
                        anonymizeOtherFile (outputRoot.FullName, root.FullName, inputFilename);
                }

                foreach (DirectoryInfo di in root.GetDirectories())
                    anonimizeDirectoryTree (outputRoot.CreateSubdirectory (di.Name), di);
            }
        }

        /// <summary>
        /// Parses a WSDL file into a ServiceDescription; read or parse errors propagate to the
        /// catch in anonymizeWSDL.
        /// </summary>
        private ServiceDescription    getServiceDescriptionFile (string fileName)
        {
            XmlTextReader               reader = new XmlTextReader (fileName);
            return ServiceDescription.Read (reader);
        }

        #endregion
    }
}

/*
 * Builds and reads password-protected zip archives with SharpZipLib. PackDirectory walks a folder
 * tree recursively through addFolderToZip, adding directory and file entries named relative to the
 * root. It records each failure in messages and carries on. PackDirectory2 does the packing in a
 * single FastZip call. UnpackFile and CheckExtractFile check every target path with isInsideFolder
 * and skip or refuse entries that would land outside the destination. The GetAllEntries overloads
 * return entry names either as flat lists or as a RegistryEntry tree, attaching each entry to a
 * parent found by searching the tree built so far.
 */
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Text;

namespace SelroRel
{
    public static class UtilZip
    {
        // same as PackDirectory2, but in addition handles failed file access permissions
        public static bool PackDirectory(string dirPath, string password, string outFile, out List<string> messages)
        {
            messages = new List<string>();
            if (!Directory.Exists(dirPath))
            {
                messages.Add("Directory does not exist: " + dirPath);
                return false;
            }
            // Added entries are staged between BeginUpdate and CommitUpdate and reach outFile only
            // at the commit. Zip64 is forced on so that large archives can be written.
            ZipFile fzip = ZipFile.Create(outFile);
            fzip.UseZip64 = ICSharpCode.SharpZipLib.Zip.UseZip64.On;
            fzip.Password = password;
            fzip.BeginUpdate();
            addFolderToZip(fzip, dirPath, dirPath, messages);
            if (messages.Count > 0)
            {
                foreach (string ms in messages)
                {

                }
            }
            // The commit runs even when messages is not empty, so a partial archive is written.
            fzip.CommitUpdate();
            fzip.Close();
            return true;
        }
        /// <summary>
        /// Entry names come from cutting root's length off the full path. Example: with root
        /// C:\reg, the folder C:\reg\data gives \data, and C:\reg\data\a.txt gives \data\a.txt. The
        /// root itself gives an empty name and so no directory entry.
        /// </summary>
        private static void addFolderToZip(ZipFile f, string root, string folder, List<string> messages)
        {
            string dir = folder.Substring(root.Length);
            bool processFiles = true;
            if (dir.Length > 0)
                processFiles = addDirectory(f, dir, messages);
            // If adding a folder's directory entry fails, none of its files or subfolders are
            // visited.
            if (processFiles)
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    dir = file.Substring(root.Length);
                    // Files that are locked or not permitted are listed in messages instead of
                    // being added.
                    if (mayAccess(file))
                        addFile(f, file, dir, messages);
                    else
                        messages.Add("File not accessible: " + file);
                }
                foreach (string subFolder in Directory.GetDirectories(folder))
                    addFolderToZip(f, root, subFolder, messages);
            }
        }
        /// <summary>
        /// Opens the file for reading with FileShare.None and closes it at once. A low HResult word
        /// of 32 is the Windows sharing-violation code, meaning another process holds the file. Any
        /// other IOException, such as file-not-found, is not caught and propagates to the caller of
        /// PackDirectory.
        /// </summary>
        private static bool mayAccess(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                using (fi.Open(FileMode.Open, FileAccess.Read, FileShare.None)) { }
            }
            catch (IOException e) when ((e.HResult & 0x0000FFFF) == 32)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// A failure is recorded with the full text of the inner exception appended, and the walk
        /// continues with the next file.
        /// </summary>
        private static bool addFile(ZipFile f, string file, string dir, List<string> messages)
        {
            try
            {
                f.Add(file, dir);
                return true;
            }
            catch (Exception e)
            {
                string mesg = " Failed adding file: " + file + " dir: " + dir + " Exception: " + e.Message;
                if (e.InnerException != null)
                {
                    mesg += e.InnerException.ToString();
                }
                messages.Add(mesg);
                return false;
            }
        }
        /// <summary>
        /// A false result makes addFolderToZip skip the contents of this folder.
        /// </summary>
        private static bool addDirectory(ZipFile f, string dir, List<string> messages)
        {
            try
            {
                f.AddDirectory(dir);
                return true;
            }
            catch (Exception e)
            {
                string mesg = " Failed adding directory: " + dir + " Exception: " + e.Message;
                if (e.InnerException != null)
                {
                    mesg += e.InnerException.ToString();
                }
                messages.Add(mesg);
                return false;
            }
        }

        /// <summary>
        /// Recurses into subfolders (the true argument) with an empty file filter and also creates
        /// entries for empty directories. It collects no messages and returns false only when
        /// dirPath is missing.
        /// </summary>
        public static bool PackDirectory2(string dirPath, string password, string outFile)
        {
            if (!Directory.Exists(dirPath))
            {
                return false;
            }
            FastZip fzip = new FastZip()
            {
                Password = password,
                UseZip64 = ICSharpCode.SharpZipLib.Zip.UseZip64.On,
                CreateEmptyDirectories = true
            };
            fzip.CreateZip(outFile, dirPath, true, "");
            return true;
        }

        /// <summary>
        /// Writes every file entry below outFolder and builds parent directories as files need
        /// them. Directory entries are skipped, so empty directories are not recreated, and
        /// File.Create overwrites any existing file.
        /// </summary>
        public static void UnpackFile(string archivePath, string password, string outFolder)
        {
            using FileStream fs = File.OpenRead(archivePath);
            using ZipFile zf = new ZipFile(fs);
            if (!string.IsNullOrEmpty(password))
            {
                zf.Password = password;
            }
            foreach (ZipEntry zipEntry in zf)
            {
                if (!zipEntry.IsFile)
                {
                    continue;
                }
                String entryFileName = zipEntry.Name;

                byte[] buffer = new byte[4096];     // 4K is optimum

                var fullZipToPath = Path.Combine(outFolder, entryFileName);
                // An entry whose name resolves outside outFolder is skipped without notice. For
                // example, out combined with ../x resolves to the parent of out.
                if (!isInsideFolder(outFolder, fullZipToPath))
                {
                    continue;
                }
                var directoryName = Path.GetDirectoryName(fullZipToPath);
                if (!string.IsNullOrEmpty(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                // Unzip file in buffered chunks. This is just as fast as unpacking
                // to a buffer the full size of the file, but does not waste memory.
                // The "using" will close the stream even if an exception occurs.
                using (Stream zipStream = zf.GetInputStream(zipEntry))
                using (Stream fsx = File.Create(fullZipToPath))
                {
                    // Copies the entry in chunks the size of the buffer instead of loading it
                    // whole.
                    StreamUtils.Copy(zipStream, fsx, buffer);
                }
            }
        }
        /// <summary>
        /// Reads one entry as UTF-8 text from an archive that the caller opened and still owns.
        /// Returns null when the name is absent. Setting Password changes the caller's ZipFile and
        /// stays in effect after return.
        /// </summary>
        public static string ReadFile(ZipFile zf, string entryFileName, string password)
        {
            string ret = "";
            if (!string.IsNullOrEmpty(password))
            {
                zf.Password = password;
            }

            ZipEntry entry = zf.GetEntry(entryFileName);
            if (entry is null)
                return null;
            byte[] buffer = new byte[4096];     // 4K is optimum

            using (Stream zipStream = zf.GetInputStream(entry))
            using (StreamReader reader = new StreamReader(zipStream, Encoding.UTF8))
            {
                ret = reader.ReadToEnd();
            }
            return ret;
        }
        /// <summary>
        /// Opens and closes the archive itself for a single read and returns the entry's whole
        /// content decoded as UTF-8.
        /// </summary>
        public static string ReadFile(string archivePath, string entryFileName, string password)
        {
            string ret = "";
            using (FileStream fs = File.OpenRead(archivePath))
            using (ZipFile zf = new ZipFile(fs))
            {
                if (!string.IsNullOrEmpty(password))
                {
                    zf.Password = password;
                }
                ZipEntry zipEntry = zf.GetEntry(entryFileName);

                byte[] buffer = new byte[4096];     // 4K is optimum

                using (Stream zipStream = zf.GetInputStream(zipEntry))
                using (StreamReader reader = new StreamReader(zipStream, Encoding.UTF8))
                {
                    ret = reader.ReadToEnd();
                }
            }
            return ret;
        }
        // For extracting the file and reading it in windows
        public static bool CheckExtractFile(string archivePath, string entryFilePath, string destinationDir, string password, out string outputFilePath)
        {
            string fileContents = string.Empty;
            outputFilePath = string.Empty;
            try
            {
                using (FileStream fs = File.OpenRead(archivePath))
                using (ZipFile zf = new ZipFile(fs))
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        zf.Password = password;
                    }
                    ZipEntry zipEntry = zf.GetEntry(entryFilePath);
                    if (zipEntry is null)
                        return false;

                    byte[] buffer = new byte[4096];     // 4K is optimum

                    using (Stream zipStream = zf.GetInputStream(zipEntry))
                    using (StreamReader reader = new StreamReader(zipStream, Encoding.UTF8))
                    {
                        // Slashes are turned into underscores so the file lands directly in
                        // destinationDir. Example: data/gw/rules.xml becomes data_gw_rules.xml.
                        // Backslashes are kept, so the inside check that follows still matters.
                        var FilePath = entryFilePath.Replace('/', '_');
                        outputFilePath = Path.Combine(destinationDir, FilePath);
                        if (!isInsideFolder(destinationDir, outputFilePath))
                        {
                            outputFilePath = null;
                            return false;
                        }

                        // An existing file is left untouched even if the archive entry differs
                        // from it.
                        if (!File.Exists(outputFilePath))    // no DateTime comparison, since that is not an issue for downstream gateways
                        {
                            using (StreamWriter strWriter = File.CreateText(outputFilePath))
                            {
                                strWriter.Write(reader.ReadToEnd());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so callers see only the false result.
                OutputLog.PROCESS_EXCEPTION($"Extracting \"{entryFilePath}\" from \"{archivePath}\" to \"{destinationDir}\" failed.", ex);
                outputFilePath = null;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Both paths are made absolute and baseDir gets a trailing separator, so a sibling folder
        /// such as C:\out2 does not count as inside C:\out. The comparison ignores case, and an
        /// empty folder stands for the current directory.
        /// </summary>
        private static bool isInsideFolder(string folder, string path)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Adds the archive's entries under the caller's root and returns that same object. Errors
        /// are logged rather than thrown, so a partial tree may come back.
        /// </summary>
        public static RegistryEntry GetAllEntries(string archivePath, RegistryEntry root, string password)
        {
            getAllEntriesCommon(archivePath, password, root);
            return root;
        }
        public static RegistryEntry GetAllEntries(string archivePath, string rootName, string rootPath, string password)
        {
            // The true argument fills the same constructor flag that getRegistryEntry fills from
            // ZipEntry.IsDirectory.
            RegistryEntry root = new RegistryEntry(true){
                Name = rootName,
                Link = rootPath
            };
            getAllEntriesCommon(archivePath, password, root);
            return root;
        }

        /// <summary>
        /// Entries are attached in archive order. A nested entry is added only if a directory entry
        /// matching its parent path is already in the tree. Otherwise it is dropped silently, so
        /// archives without directory entries, or that list a child before its folder, produce an
        /// incomplete tree.
        /// </summary>
        private static void getAllEntriesCommon(string archivePath, string password, RegistryEntry root)
        {
            // Declared outside the try block so the catch can name the last entry it read.
            RegistryEntry rEntry = null;
            try
            {
                using (FileStream fs = File.OpenRead(archivePath))
                using (ZipFile zf = new ZipFile(fs))
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        zf.Password = password;
                    }
                    foreach (var zipEntryObj in zf)
                    {
                        ZipEntry zipEntry = (ZipEntry)zipEntryObj;
                        rEntry = getRegistryEntry(zipEntry, out bool isTopLevel, out string parentPath);
                        RegistryEntry? parentEntry = null;
                        if (isTopLevel)
                        {
                            parentEntry = root;
                            parentEntry.AddChild(rEntry);
                        }
                        else
                        {
                            if (findParentInTree(root, parentPath, out parentEntry))
                            {
                                parentEntry.AddChild(rEntry);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string note = archivePath + (rEntry == null ? string.Empty : " entry: " + (rEntry.Name == null ? "<no name>" : rEntry.Name));
                OutputLog.PROCESS_EXCEPTION("Error reading ZIP file (getAllEntriesCommon): " + note, ex);
            }
        }
        private static RegistryEntry getRegistryEntry(ZipEntry zipEntry, out bool isTopLevel, out string parentPath)
        {
            string path = zipEntry.Name;

            RegistryEntry newEntry = new RegistryEntry(zipEntry.IsDirectory)
            {
                Link = path
            };

            int pathLength = path.Length;

            // Ignores a trailing slash when it looks for the separator. Example: a/b/ gives Name
            // b/ and parentPath a/. The entry a/b.txt gives b.txt and a/. The entry top/ has no
            // earlier slash, so it is top level, and its Name and parentPath are both top/.
            int endNameUpTo = path.Last() == '/' ? pathLength - 2 : pathLength - 1;
            int separatorIndex = path.LastIndexOf('/', endNameUpTo);
            if (separatorIndex < 0)
            {
                newEntry.Name = path;
                parentPath = path;
                isTopLevel = true;
            }
            else
            {
                newEntry.Name = path[(separatorIndex + 1)..];
                parentPath = path[..(separatorIndex + 1)];
                isTopLevel = false;
            }
            return newEntry;
        }

        /// <summary>
        /// Depth first search for entry contained in a zip path
        /// </summary>
        /// <param name="startEntry"></param>
        /// <param name="parentPath"></param>
        /// <param name="parentEntry"> if startEntry.Path is parentPath this is startEntry</param>
        /// <returns>true if parentpath matches one of the Link values of the children of startEntry (or any of the DirChildren)</returns>
        private static bool findParentInTree(RegistryEntry startEntry, string parentPath, out RegistryEntry? parentEntry)
        {
            // Matches exactly and with case sensitivity against the stored Link, which keeps the
            // trailing slash of directory entries. Only DirChildren are searched, so a file entry
            // never becomes a parent.
            if (startEntry.Link.Equals(parentPath, StringComparison.Ordinal))
            {
                parentEntry = startEntry;
                return true;
            }
            else
            {
                foreach (RegistryEntry re in startEntry.DirChildren)
                {
                    if (findParentInTree(re, parentPath, out parentEntry))
                    {
                        return true;
                    }
                }
            }
            parentEntry = null;
            return false;
        }

        /// <summary>
        /// Returns file names and puts every non-file entry in directories. Unlike the tree
        /// overloads, it catches no exceptions, so errors opening or reading the archive reach the
        /// caller.
        /// </summary>
        public static List<string> GetAllEntries(string archivePath, string password, out List<string> directories)
        {
            directories = new List<string>();
            List<string> fileNames = new List<string>();
            using (FileStream fs = File.OpenRead(archivePath))
            using (ZipFile zf = new ZipFile(fs))
            {
                if (!string.IsNullOrEmpty(password))
                {
                    zf.Password = password;
                }
                foreach (var zipEntryObj in zf)
                {
                    ZipEntry zipEntry = (ZipEntry)zipEntryObj;
                    if (zipEntry.IsFile)
                    {
                        fileNames.Add(zipEntry.Name);
                    }
                    else
                    {
                        directories.Add(zipEntry.Name);
                    }
                }
            }
            return fileNames;
        }
    }
}

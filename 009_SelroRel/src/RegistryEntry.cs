/*
 * Builds a tree of folders and files. A folder keeps separate lists of sub-folders and files,
 * while a file has no child lists at all, and AddChild routes each child into the list that
 * matches its kind.
 */
using System;
using System.Collections.Generic;

namespace SelroRel {

    public class RegistryEntry {
        public string Name { get; set; }
        public string Link { get; set; }
        public bool IsFile { get; private set; }
        public List<RegistryEntry> DirChildren { get; private set; }
        public List<RegistryEntry> FileChildren { get; private set; }

        /// <summary>
        /// Child lists are created only for folders; for a file they stay null.
        /// </summary>
        public RegistryEntry(bool isDir) {
            IsFile = !isDir;
            if (isDir) {
                DirChildren = new List<RegistryEntry>();
                FileChildren = new List<RegistryEntry>();
            }
        }

        public void AddChild(RegistryEntry child) {
            // A file cannot take children, since it has no lists.
            if (IsFile) throw new Exception("Cannot add a child to a file");
            if (child.IsFile) FileChildren.Add(child);
            else DirChildren.Add(child);
        }

        public override string ToString() { return (IsFile ? "File: " : "Folder: ") + Name + " Link: " + Link; }
    }
}

/*
 * Describes a directory tree: each node holds its name, path, files and nested subdirectory nodes.
 */
using System.Collections.Generic;

namespace DataClass
{
    internal class DirInfo
    {
        public string dir_name { get; set; }
        public string dir_path { get; set; }

        public List<FileInfo> files { get; set; }
        public List<DirInfo> dirs { get; set; }
    }
}

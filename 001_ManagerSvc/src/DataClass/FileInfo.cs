/*
 * Holds one file's name, size and path; unrelated to System.IO.FileInfo.
 */
namespace DataClass
{
    internal class FileInfo
    {
        public string file_name {  get; set; }
        public long file_size { get; set; }
        public string file_path { get; set; }
    }
}

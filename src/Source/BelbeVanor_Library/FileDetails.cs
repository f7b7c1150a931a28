/*
 * FileDetails describes one fully received file. FileSizeInMb divides the byte count by one
 * million, so 2,500,000 bytes gives 2.5.
 */
namespace BelbeVan.Library
{
    public class FileDetails
    {
        public string FileName { get; set; }
        public int FileIndex { get; set; }
        public int FileCount { get; set; }
        public int FileSizeInBytes { get; set; }
        public double FileSizeInMb { get { return FileSizeInBytes / 1e6; }}
    }
}

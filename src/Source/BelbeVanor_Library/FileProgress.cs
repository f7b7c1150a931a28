/*
 * FileProgress is a progress snapshot raised after each piece of file data is written. The
 * percentage is the bytes received across the batch divided by the batch total, counting a
 * kilobyte as 1000 bytes. For example, 500,000 bytes of 1000 KB gives 50%. A zero total leaves the
 * percentage at 0.
 */
namespace BelbeVan.Library
{
    public class FileProgress
    {
        public int FileIndex { get; set; }
        public int FileCount { get; set; }
        private float _receivedPercentage;
        public float ReceivedPercentage { get { return _receivedPercentage; }}

        public FileProgress(int fileIndex, int fileCount, long receivedByteCount, long allFilesSizeInKb)
        {
            FileIndex = fileIndex;
            FileCount = fileCount;
            if (allFilesSizeInKb!= 0)
            {
                _receivedPercentage = (receivedByteCount / (allFilesSizeInKb*1000.0f) )*100;
            }
       }

        public override string ToString()
        {
            return string.Format("Receiving file {0} of {1} ({2}%)", FileIndex, FileCount, ReceivedPercentage.ToString("0.00"));
        }
    }
}

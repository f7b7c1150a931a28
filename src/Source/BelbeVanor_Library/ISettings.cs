/*
 * ISettings holds the configuration needed here: the directory that received files are saved into
 * and a local port number.
 */
namespace BelbeVan.Library
{
    public interface ISettings
    {
        string ImportDirectory { get; set; }
        int LocalPortNumber { get; set; }
    }
}

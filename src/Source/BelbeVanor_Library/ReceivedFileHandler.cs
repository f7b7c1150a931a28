/*
 * Callback signature raised once a received file is fully written and its checksum has matched.
 */
namespace BelbeVan.Library
{
    public delegate void ReceivedFileHandler(FileDetails fileDetails);
}

/*
 * Callback signature for progress reports raised after each piece of received file data is
 * written.
 */
namespace BelbeVan.Library
{
    public delegate void ReceiveFileProgressHandler(FileProgress fileProgress);
}

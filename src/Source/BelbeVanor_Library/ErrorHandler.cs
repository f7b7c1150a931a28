/*
 * Callback signature for decoder failures, receiving the category and descriptive text together.
 */
namespace BelbeVan.Library
{
    public delegate void ErrorHandler(ErrorInfo errorInfo);
}

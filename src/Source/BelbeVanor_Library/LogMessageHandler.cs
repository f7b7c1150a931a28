namespace BelbeVan.Library
{
    public delegate void LogMessageandler(string message);
}

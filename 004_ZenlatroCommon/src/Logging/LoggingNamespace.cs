namespace Zenlatro.Common.Logging
{
    /// <summary>
    /// The namespace that the storage, search and AI entity files import; none of them uses a
    /// member of it.
    /// </summary>
    internal static class LoggingNamespace
    {
    }
}

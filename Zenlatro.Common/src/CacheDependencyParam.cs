namespace Zenlatro.Common
{
    /// <summary>
    /// A cache dependency on a file: the cached item is dropped when the file changes.
    /// </summary>
    public class CacheDependencyParam
    {
        public CacheDependencyParam(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }
}

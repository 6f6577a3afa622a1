namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// The first value a CryptoProgressEvent reports: which operation is running.
    /// </summary>
    public static class CryptoMode
    {
        public const int ENCRYPT = 1;
        public const int DECRYPT = 2;
    }
}

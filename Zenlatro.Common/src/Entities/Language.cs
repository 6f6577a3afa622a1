namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Language constants.
    /// </summary>
    public static class Language
    {
        public const int AmericanEnglishLCID = Constants.EnUS;
    }
}

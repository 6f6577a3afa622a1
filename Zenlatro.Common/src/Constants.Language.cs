namespace Zenlatro.Common
{
    public static partial class Constants
    {
        /// <summary>
        /// LCID of US English, the default language.
        /// </summary>
        public const int EnUS = 1033;
    }

    /// <summary>
    /// Language ids (LCID) by name.
    /// </summary>
    public static class LanguageIds
    {
        public const int EnglishUs = Constants.EnUS;
    }
}

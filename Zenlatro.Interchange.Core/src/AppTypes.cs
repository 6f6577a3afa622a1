namespace Zenlatro.Interchange.Core
{
    /// <summary>
    /// The type attribute of an apps section in the site settings file.
    /// </summary>
    public enum AppTypes
    {
        Content
    }
}

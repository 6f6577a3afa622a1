namespace Zenlatro.Interchange.Core.Entities.Item
{
    /// <summary>
    /// Enum to contain the types of folder items
    /// </summary>
    public enum ItemType
    {
        FILE,
        FOLDER,
        INVALID,
        WEB
    }
}

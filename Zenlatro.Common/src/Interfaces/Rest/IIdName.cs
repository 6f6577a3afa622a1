namespace Zenlatro.Common.Interfaces.Rest
{
    /// <summary>
    /// Id Name
    /// </summary>
    public interface IIdName
    {
        /// <summary>
        /// Unique Id
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Display Name
        /// </summary>
        string Name { get; }
    }
}

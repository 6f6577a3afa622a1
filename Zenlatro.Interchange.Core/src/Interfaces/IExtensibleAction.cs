/*
 * Declares pluggable actions that run against an untyped data object.
 */
namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IExtensibleAction
    {
        void ExecuteAction(object data);
        /// <summary>
        /// This returns void, not a Task, so callers have nothing to await.
        /// </summary>
        void ExecuteActionAsync(object data);
    }
}

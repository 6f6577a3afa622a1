/*
 * A generic handler that checks whether a change of type T exists and creates, updates or deletes
 * it.
 */
namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPeopleDirectoryChangeHandler<T>
    {
        bool Exists(T change);
        void Create(T change);
        void Update(T change);
        void Delete(T change);
    }
}

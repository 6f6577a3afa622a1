/*
 * Contract for a message queue that hands out, accepts and deletes messages; taken messages are
 * untyped objects.
 */
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Interfaces
{
    public interface IPeopleQueue
    {
        object GetMessage();
        void AddMessage(string message);
        void DeleteMessage(object message);
    }
}

/*
 * Contract for a sync client started by one synchronous, parameterless Run call.
 */
namespace Zenlatro.PeopleSync.Core.Interfaces;

public interface ISyncClient
{
    void Run();
}

/*
 * Contract for a backup step started by one synchronous Run call.
 */
namespace Zenlatro.PeopleSync.Core.Interfaces;

public interface ISyncBackup
{
    void Run();
}

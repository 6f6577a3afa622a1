/*
 * Contract for a worker started by one awaitable Run call.
 */
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core.Interfaces;

public interface IBackgroundWorker
{
    Task Run();
}

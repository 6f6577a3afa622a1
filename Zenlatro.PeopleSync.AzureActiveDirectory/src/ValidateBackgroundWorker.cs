/*
 * Writes four info messages through ConsoleLogger, awaiting five and then ten seconds between the
 * first three, so one Run takes about fifteen seconds.
 */
using System.Threading.Tasks;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Interfaces;

namespace Zenlatro.PeopleSync.AzureActiveDirectory;

public class ValidateBackgroundWorker : IBackgroundWorker
{
    public async Task Run()
    {
        ConsoleLogger.ShowInfo("Message from ValidateBackgroundWorker - 1 (Start)");
        await Task.Delay(5000);
        ConsoleLogger.ShowInfo("Message from ValidateBackgroundWorker - 2 (5 Sec Delay)");
        // The delays add up, so message 3 appears about 15 seconds after message 1.
        await Task.Delay(10000);
        ConsoleLogger.ShowInfo("Message from ValidateBackgroundWorker - 3 (10 Sec Delay)");
        // Follows message 3 with no delay.
        ConsoleLogger.ShowInfo("Message from ValidateBackgroundWorker - 4 (End)");
    }
}

/*
 * Sync loop settings with defaults; the retry delay never reads below 1 ms.
 */
namespace Zenlatro.Portal.Common.Entities.PeopleSync;

public class SyncConfiguration
{
    private int _retryDelayInMilliseconds = 1000;
    public bool ContinueOnSchedule { get; set; }

    public int RetryDelayInMilliseconds
    {
        get
        {
            // Zero or negative stored values read back as 1000, so setting -5 yields 1000.
            if (_retryDelayInMilliseconds > 0)
            {
                return _retryDelayInMilliseconds;
            }
            return 1000;
        }
        set
        {
            _retryDelayInMilliseconds = value;
        }
    }
    public bool ExitConsoleWhenDone { get; set; } = true;
    public bool ResumeOnError { get; set; } = true;
    public int ScheduleIntervalInSeconds { get; set; } = 60;
    public int MaxRetryAttempt { get; set; } = 3;
    public int QueueItemVisibilityTimeoutInMin { get; set; } = 30;
}

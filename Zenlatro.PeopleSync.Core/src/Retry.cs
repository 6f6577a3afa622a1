/*
 * Runs a delegate up to maxRetry times, pausing retryInterval milliseconds before each retry, and
 * returns the first result or throws every failure together.
 */
namespace Zenlatro.PeopleSync.Core;

public static class Retry
{
    public static void Exec(Action action, int retryInterval = 200, int maxRetry = 1)
    {
        Exec(() =>
        {
            action();
            return (object)null;
        }, retryInterval, maxRetry);
    }

    public static T Exec<T>(Func<T> action, int retryInterval = 200, int maxRetry = 1)
    {
        List<Exception> exceptions = [];
        // With maxRetry zero or less, no attempt runs and an empty AggregateException is thrown.
        for (var i = 0; i < maxRetry; i++)
        {
            try
            {
                if (i > 0)
                    Thread.Sleep(retryInterval);

                return action();
            }
            catch (Exception e)
            {
                exceptions.Add(e);
            }
        }

        throw new AggregateException(exceptions);
    }
}

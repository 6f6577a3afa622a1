/*
 * Handles the standalone command-line jobs that are not a sync run: provisioning a subscription,
 * checking how many matching dotnet processes are running, or running a schema backup. Run tests
 * the flags in that fixed order, performs only the first one that is set and returns true, and
 * returns false when none is set.
 */
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Implementation;
using System;
using System.Diagnostics;
using System.Linq;

namespace Zenlatro.PeopleSync
{
    class NonPeopleSyncActivities
    {
        public static bool Run(Configuration config, SyncCommandLineArgs commandLineArgs)
        {
            if (commandLineArgs.AddSubscription)
            {
                new SubscriptionProvision(config).Run();
                return true;
            }

            if (commandLineArgs.CheckDotNetProcesses > 0)
            {
                // Matching is case-insensitive, and a process counts only if its name contains the
                // one substring and its main window title contains the other.
                var dotnetProcesses = Process.GetProcesses().Where(p => p.ProcessName.ToLower().Contains("dotnet") && p.MainWindowTitle.ToLower().Contains("zenlatro")).Count();
                ConsoleLogger.ShowInfo($"Total no. of Process running for PeopleSync: {dotnetProcesses}");
                // The check is strictly greater, so with a limit of 2 a count of 2 sends nothing
                // and a count of 3 sends the alert email.
                if (dotnetProcesses > commandLineArgs.CheckDotNetProcesses)
                {
                    EmailManager.Send(config, $"Zenlatro PeopleSync Alert - Process count ({dotnetProcesses}) exceeds Limit({commandLineArgs.CheckDotNetProcesses})", "");
                }
                return true;
            }

            if (commandLineArgs.SyncBackup)
            {
                // Backup retries wait three times the configured retry delay. Without backup
                // settings only an error is logged, and true is still returned.
                if (config.BackupSettings != null)
                    Retry.Exec(() =>
                    {
                        ProvisionSchema.RunBackup(config);
                    }, config.SyncConfiguration.RetryDelayInMilliseconds * 3, config.SyncConfiguration.MaxRetryAttempt);
                else
                {
                    ConsoleLogger.ShowError("Check Backup Settings in configuration. Missing Configurations for Backup Settings");
                }
                return true;
            }
            return false;
        }
    }

}

/*
 * Turns parsed command-line options into background jobs for each configured environment. For each
 * environment it picks one mode and starts the matching persona or preference job with Task.Run.
 * The first option that matches, in the order checked, decides the mode, so options checked later
 * are ignored. The returned tasks are already running, and the caller waits on them.
 */
using Zenlatro.Common;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Implementation;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync
{
    class TaskFactory
    {
        public TaskFactory()
        {

        }

        internal List<Task> Create(Configuration config, SyncCommandLineArgs commandLineArgs,
            Action<ITelemetry> telemetryCallback)
        {
            var taskList = new List<Task>();
            foreach (var e in config.Environments)
            {
                // Only one mode applies per environment. For example, when
                // ForceExportPersonaFields is set, ViewPersonaField is ignored.
                if (commandLineArgs.ForceExportPersonaFields != null)
                {
                    taskList.Add(Task.Run(() => new PersonaAdmin(config, e.Name).ExportFields(commandLineArgs.ForceExportPersonaFields)));
                }
                else if (commandLineArgs.ForceUserPersonaUpdate && !string.IsNullOrWhiteSpace(commandLineArgs.Tenant))
                {
                    // This needs both the flag and a non-blank tenant. With a blank tenant it
                    // falls through to the later checks and may reach the default sync.
                    taskList.Add(Task.Run(() =>
                        new PersonaAdmin(config, e.Name).ForceUserPersonaUpdate(commandLineArgs.Tenant)));
                }
                else if (commandLineArgs.ExportPersonaFieldsStatus)
                {
                    taskList.Add(Task.Run(() => new PersonaAdmin(config, e.Name).Run()));
                }
                else if (!string.IsNullOrWhiteSpace(commandLineArgs.ViewPersonaField))
                {
                    taskList.Add(Task.Run(() =>
                        new PersonaAdmin(config, e.Name).GetPersonaChangeDetails(commandLineArgs.ViewPersonaField)));
                }
                else
                {
                    // BootstrapAll sets both skip flags, so this branch starts no task for that
                    // environment.
                    var skipPersonaSync = commandLineArgs.ProcessUserPreferencesOnly || commandLineArgs.BootstrapAll;
                    var skipPreferenceSync = commandLineArgs.SyncPersonaFieldsOnly || commandLineArgs.BootstrapAll;

                    if (!skipPersonaSync)
                        taskList.Add(Task.Run(() => new SyncTask(config, e.Name).Run()));

                    if (!skipPreferenceSync)
                    {
                        // This starts one preference task for each sync request in each
                        // environment, and none when the settings or their requests are null.
                        if (config.GraphPreferencesSettings?.SyncRequests != null)
                        {
                            foreach (var current in config.GraphPreferencesSettings.SyncRequests)
                            {
                                taskList.Add(Task.Run(() => new SyncUserPreferences(current, e.Name).Run()));
                            }
                        }
                    }
                }

            }
            // The list is empty when there are no environments or when no branch added a task.
            return taskList;
        }
    }
}

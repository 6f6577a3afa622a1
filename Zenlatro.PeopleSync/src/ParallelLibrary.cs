/*
 * Drives the sync work for each configured environment in turn. For each environment, five jobs
 * start together: persona field export, forced user persona update, the persona admin run, persona
 * change details and the sync task. Each job gets its own PersonaAdmin or SyncTask instance, and
 * all five must finish before that environment's active sync requests run one after another.
 */
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Implementation;
using System;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync
{
    class ParallelLibrary
    {
        public static void Run(Configuration config, SyncCommandLineArgs commandLineArgs)
        {
            foreach (var e in config.Environments)
            {
                // Task.Run with a Func<Task> returns a task for the inner asynchronous work, so
                // WaitAll blocks until that work completes, not just until it has started.
                Task.WaitAll(Task.Run(new Func<Task>(() =>
                {
                    return new PersonaAdmin(config, e.Name).ExportFields(commandLineArgs.ForceExportPersonaFields);
                })), Task.Run(new Func<Task>(() =>
                {
                    return new PersonaAdmin(config, e.Name).ForceUserPersonaUpdate(commandLineArgs.Tenant);
                })), Task.Run(new Func<Task>(() =>
                {
                    return new PersonaAdmin(config, e.Name).Run();
                })), Task.Run(new Func<Task>(() =>
                {
                    return new PersonaAdmin(config, e.Name).GetPersonaChangeDetails(commandLineArgs.ViewPersonaField);
                })), Task.Run(new Func<Task>(() =>
                {
                    return new SyncTask(config, e.Name).Run();
                })));
                foreach (var current in e.SyncRequests)
                {
                    if (current.IsActive)
                    {
                        // Waiting on a single task each time makes the user preference syncs
                        // sequential, and inactive requests are skipped.
                        Task.WaitAll(Task.Run(new Func<Task>(() =>
                        {
                            return new SyncUserPreferences(current, e.Name).Run();
                        })));
                    }
                }
            }
        }
    }

}

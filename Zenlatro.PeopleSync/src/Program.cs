/*
 * Entry point of the console sync. It sets up file logging, loads and validates the JSON
 * configuration, then starts either a standalone action or the sync run. The logger is created
 * before the try block, so any failure after it, including a missing configuration file, is
 * reported and turned into exit code 1.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Newtonsoft.Json;
using Serilog;

namespace Zenlatro.PeopleSync
{
    class Program
    {
        /// <summary>
        /// Reads config.json beside the program, logs to logs/peoplesync-DATE.log there, then runs
        /// the standalone action the arguments ask for or else the sync jobs, and waits for them.
        /// /BootstrapAll runs every job of every environment at once (ParallelLibrary).
        /// </summary>
        static int Main(string[] args)
        {
            // Daily rolling inserts the date before the extension, so each day writes to its own
            // file, such as peoplesync-20250301.log.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "peoplesync-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();

            try
            {
                var commandLineArgs = new SyncCommandLineArgs(args);
                var configFile = Path.Combine(AppContext.BaseDirectory, Constants.ConfigFile);
                var config = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(configFile));
                // ConfigPath is the directory that holds config.json, which is the program's own
                // base directory.
                config.ConfigPath = Path.GetDirectoryName(configFile);
                config = Utility.ValidateConfiguration(config);
                CollectMetrics.Init(config);

                // A true result means a standalone action was handled, so schema provisioning and
                // the sync are both skipped.
                if (!NonPeopleSyncActivities.Run(config, commandLineArgs))
                {
                    ProvisionSchema.CreateIfNotExists(config);
                    // Task.WaitAll blocks until every job finishes; a failed job surfaces as an
                    // AggregateException in the catch.
                    if (commandLineArgs.BootstrapAll)
                        ParallelLibrary.Run(config, commandLineArgs);
                    else
                        Task.WaitAll(new TaskFactory().Create(config, commandLineArgs, null).ToArray());
                }

                ConsoleLogger.ShowSuccess("People sync finished.");
                // Only the success path waits for Enter.
                if (!config.SyncConfiguration.ExitConsoleWhenDone)
                    Console.ReadLine();
                return 0;
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError($"People sync failed: {ex}");
                return 1;
            }
            finally
            {
                // This runs after both success and failure, so buffered log events reach the file
                // before exit.
                Log.CloseAndFlush();
            }
        }
    }
}

/*
 * Loads plug-in actions from a "target" folder into one shared instance, then runs them all on
 * request. The static constructor builds the singleton and fills its action list through MEF
 * composition before GetInstance can hand it out. ExecAction later passes the same data to each
 * loaded action in turn.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Registration;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;
using System.Linq;

namespace Zenlatro.Interchange.Core.Extensibility
{
    public class ExtensibleActionExecuter
    {
        private static readonly ExtensibleActionExecuter _extensbileActionExecuter;

        /// <summary>
        /// Filled by ComposeParts with every IExtensibleAction export; stays null if the static
        /// constructor returns before composing.
        /// </summary>
        [ImportMany]
        private readonly System.Collections.Generic.IEnumerable<IExtensibleAction> _targets;

        static ExtensibleActionExecuter()
        {
            try
            {
                _extensbileActionExecuter = new ExtensibleActionExecuter();
                var asmLocationPath = Path.GetDirectoryName(Assembly.GetCallingAssembly().CodeBase);
                if (asmLocationPath == null)
                    return;
                // The directory of a CodeBase still begins with "file:\", which is stripped so
                // DirectoryInfo gets a plain path; plug-ins are read from a "target" folder beside
                // that directory, e.g. ...\site\bin gives ...\site\target.
                var parentDir = (new DirectoryInfo(asmLocationPath.Replace(@"file:\", ""))).Parent;
                if (parentDir == null)
                    return;
                var extensiblePath = parentDir.FullName + "\\target";                
                var builder = new RegistrationBuilder();
                // Convention-based export, so plug-in types need no Export attribute to be picked
                // up.
                builder.ForTypesDerivedFrom<IExtensibleAction>().Export<IExtensibleAction>();
                var catalog = new DirectoryCatalog(extensiblePath, builder);
                var compositionContainer = new CompositionContainer(catalog);
                compositionContainer.ComposeParts(_extensbileActionExecuter);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                // A static constructor that throws leaves the type unusable; every later use gets
                // a TypeInitializationException.
                throw;
            }
        }

        public static ExtensibleActionExecuter GetInstance()
        {
            return _extensbileActionExecuter;
        }

        public async Task<bool> ExecAction(dynamic data)
        {
            if (_targets == null || !_targets.Any())
            {
                Log.Info("No actions found.");
                return true;
            }
            // Actions run one after another on a thread-pool thread; a failing action is logged
            // and the rest still run, and true is returned either way.
            await Task.Run(() =>
                {
                    foreach (var action in _targets)
                    {
                        try
                        {
                            action.ExecuteAction(data);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex.ToString());
                        }
                    }
                });
            return true;
        }
    }
}

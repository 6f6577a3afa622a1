/*
 * Template for a versioned upgrade: subclasses supply four steps and Update runs them in sequence.
 */
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Services.CheckForUpdates
{
	public abstract class InterChangeUpdate : BaseService,IInterChangeUpdate
	{
        public abstract void AddNewLists();
        public abstract void UpdateExistingLists();
        public abstract void AddData();
        public abstract void CleanUp();

        /// <summary>
        /// Calls the steps in a fixed order; nothing here catches exceptions, so a throw in one
        /// step skips every step after it.
        /// </summary>
        public void Update()
        {
            AddNewLists();
            UpdateExistingLists();
            AddData();
            CleanUp();
        }
    }
}

/*
 * Declares four parameterless void update steps, covering new lists, existing lists, data and
 * cleanup.
 */
namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IInterChangeUpdate
    {
        void AddNewLists();
        void UpdateExistingLists();
        void AddData();
        void CleanUp();
    }
}

using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Configuration refresher
    /// </summary>
    public interface IConfigRefresher
    {
        /// <summary>
        /// Refresh configuration
        /// </summary>
        /// <param name="forceConfigRefresh"></param>
        /// <returns></returns>
        Task<bool> Refresh(bool forceConfigRefresh = false);
    }
}

/*
 * Extends IAppTypeService with a list of ManagementAppTypeResponse objects and with Save and
 * Delete calls. Those two take no arguments, so their target is not passed per call.
 */
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IManagementAppTypeService : IAppTypeService
    {
        List<ManagementAppTypeResponse> GetAll();
        void Save();
        void Delete();
    }
}

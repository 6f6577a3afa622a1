/*
 * Extends the file service contract with creating, deleting and listing directories, which are
 * returned as ICloudDirectory entries.
 */
using Zenlatro.Common.Interfaces;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ICloudStorage : IFileService
    {
        bool CreateDirectory(string name);

        bool DeleteDirectory(string name);

        List<ICloudDirectory> GetAllDirectories();
        List<ICloudDirectory> GetAllDirectories(string version);
    }
}

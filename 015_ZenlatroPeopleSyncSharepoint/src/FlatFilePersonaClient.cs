using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;

namespace Zenlatro.PeopleSync.Sharepoint
{
    public class FlatFilePersonaClient : IPeopleSyncPersona
    {
        private readonly string _folderPath; 
        private readonly FlatFile _oFile;
        private readonly StorageConfiguration _syncRequest;

        public FlatFilePersonaClient(StorageConfiguration syncRequest)
        {
            _syncRequest = syncRequest ?? throw new ArgumentNullException(nameof(syncRequest));
            _folderPath = _syncRequest.ExternalConnection.UploadPath;
            _oFile = new FlatFile();
        }

        public async Task WriteText(string tenantId, string fileName, string content)
        {
            await Task.Run(() => { _oFile.WriteText(ConvertFullPath(fileName), content); });
        }

        public async Task<string> ReadText(string tenantId, string fileName)
        {
            return await Task.Run(() => _oFile.ReadText(ConvertFullPath(fileName)));
        }

        public async Task DeleteFile(string tenantId, string fileName)
        {
            await Task.Run(() => { _oFile.DeleteFile(ConvertFullPath(fileName)); });
        }

        public async Task<GenericPropertyQueryCriteria?> GetPersona(string tenantId, string personaName)
        {
            var file = await Task.Run(() => _oFile.ReadText(ConvertFullPath(personaName)));
            // An empty or missing file gives an empty string, which decodes to zero bytes before
            // deserialization.
            return Serializer.Deserialize<GenericPropertyQueryCriteria>(Convert.FromBase64String(file));
        }

        public async Task<Dictionary<string, DateTime>> ListPersonas(string tenantId, string folderName)
        {
            return await Task.Run(() => _oFile.GetFileList(ConvertFullPath(folderName)));
        }

        private string ConvertFullPath(string filePath)
        {
            // Paths already starting with the upload folder, compared case-insensitively, are left
            // as they are; others are joined under it with a backslash.
            if (!filePath.ToUpper().StartsWith(_folderPath.ToUpper()))
            {
                filePath = _folderPath + "\\" + filePath;
            }
            // The check runs after joining, so inputs like "..\\x" that resolve above the upload
            // folder are rejected.
            if (!IsInsideFolder(filePath))
            {
                throw new ArgumentException("The path is outside the upload folder.", nameof(filePath));
            }
            return filePath;
        }

        private bool IsInsideFolder(string filePath)
        {
            // An empty upload path falls back to the current directory as the base.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(_folderPath) ? "." : _folderPath);
            string fullPath = Path.GetFullPath(filePath);
            string baseTrimmed = Path.TrimEndingDirectorySeparator(basePath);
            // The base folder itself counts as inside.
            if (string.Equals(Path.TrimEndingDirectorySeparator(fullPath), baseTrimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // A separator is appended before the prefix test so a sibling like "Upload2" does not
            // match base "Upload".
            string prefix = Path.EndsInDirectorySeparator(baseTrimmed) ? baseTrimmed : baseTrimmed + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Implements IPeopleSyncPersona over files in the configured upload folder, running each
 * synchronous FlatFile call on the thread pool through Task.Run. Every file name passes through
 * ConvertFullPath, which places relative names under the upload folder and rejects any path that
 * resolves outside it, so callers may pass bare names or paths already under the folder. Every
 * method takes tenantId, but only GetPersonaEntity passes it on. Personas are stored as Base64
 * text and deserialized on read; GetPersonaEntity reads the users file as a JSON array and builds
 * rows through Utility.GetPersonaRow.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json.Linq;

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
            // UploadPath is the root that names are resolved against; an empty value leaves names
            // unjoined and makes IsInsideFolder check them against the current directory.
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
            // A missing file reads as an empty string.
            var file = await Task.Run(() => _oFile.ReadText(ConvertFullPath(personaName)));
            // The file holds Base64 text, and its decoded bytes are handed to Serializer.
            return Serializer.Deserialize<GenericPropertyQueryCriteria>(Convert.FromBase64String(file));
        }

        public async Task<Dictionary<string, DateTime>> ListPersonas(string tenantId, string folderName)
        {
            // Keys come from GetFileList and already start with the upload folder, so
            // ConvertFullPath leaves them unchanged when they are passed back to ReadText.
            return await Task.Run(() => _oFile.GetFileList(ConvertFullPath(folderName)));
        }

        /// <summary>
        /// The user's row in the users file (RowKey: the user id, in any case) is matched against
        /// the persona's expression; a match gives one persona row: the keys, the persona and site,
        /// and the persona's selected columns the user has.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetPersonaEntity(string tenantId, object persona, string userId)
        {
            // Throws InvalidCastException when persona is not a PersonaInfo.
            var info = (PersonaInfo)persona;
            var fields = _syncRequest.Fields;
            var buffer = await Task.Run(() => _oFile.ReadText(ConvertFullPath(_syncRequest.TableName.Users)));
            var result = new List<Dictionary<string, object>>();

            // A missing or whitespace-only users file parses as an empty array and gives an empty
            // result; an array element that is not a JSON object makes the foreach cast throw.
            foreach (JObject user in JArray.Parse(string.IsNullOrEmpty(buffer.Trim()) ? "[]" : buffer))
            {
                // The lambda is the value lookup handed to GetPersonaRow: it returns true only
                // when the user has column c, passing the value's text out as v. A null row means
                // no match and is skipped, and repeated user rows can each add a row.
                if (string.Equals(user[fields.RowKey]?.ToString(), userId, StringComparison.OrdinalIgnoreCase)
                    && Utility.GetPersonaRow(_syncRequest, tenantId, info, userId, user, (string c, out object v) => (v = user[c]?.ToString()) != null) is { } row)
                    result.Add(row);
            }
            return result;
        }

        private string ConvertFullPath(string filePath)
        {
            // Paths already starting with the upload folder, compared case-insensitively, are left
            // as they are; others are joined under it.
            if (!filePath.ToUpper().StartsWith(_folderPath.ToUpper()))
            {
                filePath = Path.Combine(_folderPath, filePath);
            }
            if (!IsInsideFolder(filePath))
            {
                // A name such as ..\x is joined under the folder but resolves outside it, so the
                // check runs after joining.
                throw new ArgumentException("The path is outside the upload folder.", nameof(filePath));
            }
            return filePath;
        }

        private bool IsInsideFolder(string filePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(_folderPath) ? "." : _folderPath);
            string fullPath = Path.GetFullPath(filePath);
            string baseTrimmed = Path.TrimEndingDirectorySeparator(basePath);
            // The folder itself counts as inside, with or without a trailing separator.
            if (string.Equals(Path.TrimEndingDirectorySeparator(fullPath), baseTrimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string prefix = Path.EndsInDirectorySeparator(baseTrimmed) ? baseTrimmed : baseTrimmed + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Supplies group, persona and profile-picture helpers for PeopleSyncManager's sync work.
 * GetGroupProperties reads one group record from storage and maps its attributes through the
 * tenant's field mappings. It keeps the result in _groupPropertiesCache, so later calls for the
 * same group id skip storage. GetPersonaDetails decodes a persona's stored criteria into a
 * document query that returns only the requested user properties. UpdateProfilePictureAsync writes
 * a picture for each listed user field, using _defaultProfilePicture as the fallback that
 * GetDefultProfilePicture loads from an embedded resource.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.NoSql;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using Zenlatro.Portal.Common.Entities.AzureFunctionEntities;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
 
#pragma warning disable CA1416

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
    private async Task<Dictionary<string, object>> GetGroupProperties(TenantConfig syncRequest,
        IPeopleSyncStorage groupTable, PeopleDataKeyFields fields, string partitionKey, string groupId,ILogger log)
    {
        _log.LogInformation($"GetGroupProperties: tenant id = {syncRequest.TenantId}; groupId : {groupId}");
        // Cached groups return early, so storage is read at most once per group id while the cache
        // holds it.
        if (_groupPropertiesCache.TryGetValue(groupId, out var dictionary))
        {
            return dictionary;
        }

        var groupData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

        var obj = await groupTable.GetData(partitionKey, groupId);

        // A missing or empty record gives an empty dictionary that is not cached, so the next call
        // reads storage again.
        if (obj == null || obj.Count == 0)
        {
            log.LogWarning($"Group {groupId} does not exists or deleted.");
            return groupData;
        }

        Dictionary<string, string> userAttributes = new Dictionary<string, string>();
        if (groupTable.IsAzureTableStorage())
        {
            // Azure table rows are read from the first entity's Properties, with each value
            // unwrapped through PropertyAsObject. Other stores are enumerated directly as
            // key/value pairs.
            foreach (var prop in (IEnumerable)obj[0].Properties)
            {
                userAttributes.Add(((dynamic)prop).Key,
                    ((dynamic)prop).Value.PropertyAsObject.ToString());
            }
        }
        else
        {
            foreach (var prop in (IEnumerable) obj)
            {
                userAttributes.Add(((dynamic)prop).Key,
                    ((dynamic)prop).Value.ToString());
            }
        }

        // Attributes are first filtered to the UserGroupSyncFields keys, then renamed by that
        // mapping, with the sync prefix, its excludes and the key fields applied.
        userAttributes = Utility.FieldMapping(
            Utility.FilterData(userAttributes,
                syncRequest.FieldMappings.UserGroupSyncFields.Keys.ToArray()),
            syncRequest.FieldMappings.UserGroupSyncFields,
            syncRequest.FieldMappings.SyncFieldPrefix, syncRequest.FieldMappings.SyncFieldPrefixExcludes,
            fields);

        foreach (var keyValuePair in userAttributes)
        {
            // groupData ignores case, so two mapped keys differing only by case make Add throw
            // ArgumentException.
            groupData.Add(keyValuePair.Key, keyValuePair.Value);
        }

        // The ContainsKey guard keeps Add from throwing if the key is already present.
        if (!_groupPropertiesCache.ContainsKey(groupId))
        {
            _groupPropertiesCache.Add(groupId,groupData);
        }

        return groupData;
    }

    private static  string GetTagOrTypeExtension(IEnumerable<KeyValuePair<string, (string type, string typeName, string tags, string tagLabels)>> extensions, string objectId, string prop)
    {
        var extProperty="";
        // Only the first entry whose key equals objectId is used. The function returns tags when
        // prop is "tags", tagLabels for any other prop, and an empty string when no entry matches.
        foreach ( KeyValuePair<string, (string type, string typeName, string tags, string tagLabels)> kvp in extensions.Where(kvp => kvp.Key == objectId))
        {
            extProperty = prop == "tags" ? kvp.Value.tags : kvp.Value.tagLabels;
            break;
        }

        return extProperty;
    }
    /// <summary>
    ///  Extract Criteria from content
    /// </summary>
    /// <param name="content"></param>
    /// <returns></returns>
    private GenericPropertyQueryCriteria ExtractCriteria(string content)
    {
        // The content must be Base64 of serialized criteria, otherwise Convert.FromBase64String
        // throws FormatException.
        return Serializer.Deserialize<GenericPropertyQueryCriteria>(Convert.FromBase64String(content));
    }
    /// <summary>
    /// async job for updating profile picture
    /// </summary>
    /// <param name="userData"></param>
    /// <param name="savePictureAsList"></param>
    /// <param name="profilePicture"></param>
    /// <returns></returns>
    private async Task UpdateProfilePictureAsync(Dictionary<string, object> userData, List<string> savePictureAsList, byte[] profilePicture)
    {
        if (_profilePictureStorage != null && savePictureAsList.Count > 0)
        {
            foreach (var profilefield in savePictureAsList)
            {
                if (userData.ContainsKey(profilefield))
                {
                    _log.LogInformation($"UpdateProfilePictureAsync : {profilefield} = {userData[profilefield].ToString()}; profilePicture has value = {(profilePicture != Array.Empty<byte>())}");
                    // The check is a reference comparison. The default picture is used only when
                    // the caller passed the shared Array.Empty<byte>() instance. The file name
                    // comes from the field's value, e.g. the user's id.
                    await _profilePictureStorage.AddOrUpdateProfilePicture(Utility.GetProfilePictureFileName(userData[profilefield].ToString()), profilePicture != Array.Empty<byte>() ? profilePicture : _defaultProfilePicture);
                }
            }
        }
    }

    /// <summary>
    /// get persona details
    /// </summary>
    /// <param name="persona"></param>
    /// <param name="keyFields"></param>
    /// <param name="fetchPropertyList"></param>
    /// <returns></returns>
    private PersonaInfo? GetPersonaDetails(PersonaSettings persona,PeopleDataKeyFields keyFields,  FetchPropertyList fetchPropertyList)
    {
        // Each persona user property is translated through keyFields into its stored column name.
        // These names become both the returned columns and SelectedColumns.
        var selectedColumns = fetchPropertyList.PersonaUserProperties.Select((s) => keyFields.Get(s)).ToArray();

        // The query aliases the document as "c".
        IQueryRequestBuilder<DocumentDbQueryRequest> builder = new DocumentDbQueryRequestBuilder(ExtractCriteria(persona.PersonaContent), "c");
        var propsCollect = new HashSet<PropertyExpression>();
        foreach (var column in selectedColumns)
        {
            propsCollect.Add(new StringPropertyExpression(column));
        }

        builder.AddReturnProperties(propsCollect);

        var query = builder.Build(out var expression);
        // When Build produces no expression, the persona is skipped by returning null.
        return expression != null ? new PersonaInfo { Name = persona.PersonaName, SiteId = persona.SiteId, Path = persona.PersonaFilePath, Query = query.QueryText, 
            Expression = expression, SelectedColumns = selectedColumns } : null;
    }
    static byte[] GetDefultProfilePicture()
    {
        var asembly = Assembly.GetExecutingAssembly();
        var resource = "Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.userphoto.png";
        Stream stream = asembly.GetManifestResourceStream(resource);
        // The buffer is sized to the embedded PNG's full stream length.
        byte[] arr = new byte[stream.Length];
        stream.Read(arr, 0, (int)stream.Length);

        return arr;
    }
    }
}

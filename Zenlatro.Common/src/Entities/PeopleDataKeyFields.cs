/*
 * Maps logical people-directory field names to the key strings used to store or query them, and
 * changes the letter case of most keys to the casing chosen at construction. Each casing-aware
 * property passes its base spelling through DefineKey with the stored FieldNameCase. A second
 * group of storage and bookkeeping keys returns fixed text whatever the casing. Get looks a name
 * up among the public properties by reflection. For a name with no matching property, Get applies
 * the same casing rule to the name itself, so unknown fields still come out in the chosen case.
 */
using System;
using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Entities
{
    public class PeopleDataKeyFields
    {
        /// <summary>
        /// Casing-aware keys work like this: with Lower, ObjectId gives "objectid"; with Upper,
        /// "OBJECTID"; with Mixed, the spelling below unchanged, including irregular capitals such
        /// as "DirectReports" and already lower-case spellings such as "creationdate".
        /// </summary>
        public string ObjectId { get { return DefineKey("objectId", _fieldNameCasing); } }

        public string AccountEnabled { get { return DefineKey("accountEnabled", _fieldNameCasing); } }

        public string UserPrincipalName { get { return DefineKey("userPrincipalName", _fieldNameCasing); } }

        public string DisplayName { get { return DefineKey("displayName", _fieldNameCasing); } }

        public string GivenName { get { return DefineKey("givenName", _fieldNameCasing); } }

        public string Surname { get { return DefineKey("surname", _fieldNameCasing); } }

        public string Mail { get { return DefineKey("mail", _fieldNameCasing); } }

        public string Manager { get { return DefineKey("manager", _fieldNameCasing); } }

        public string ManagerUpn { get { return DefineKey("managerUpn", _fieldNameCasing); } }

        public string DirectReports { get { return DefineKey("DirectReports", _fieldNameCasing); } }

        public string MobilePhone { get { return DefineKey("mobilePhone", _fieldNameCasing); } }

        public string Visibility { get { return DefineKey("visibility", _fieldNameCasing); } }

        public string CreationDate { get { return DefineKey("creationdate", _fieldNameCasing); } }

        public string Tags { get { return DefineKey("tags", _fieldNameCasing); } }

        public string Types { get { return DefineKey("types", _fieldNameCasing); } }

        public string IsExternalUser { get { return DefineKey("IsExternalUser", _fieldNameCasing); } }

        public string SiteId { get { return DefineKey("siteid", _fieldNameCasing); } }

        public string PersonaName { get { return DefineKey("personaname", _fieldNameCasing); } }

        public string GroupName { get { return DefineKey("groupName", _fieldNameCasing); } }

        public string GroupId { get { return DefineKey("groupId", _fieldNameCasing); } }

        public string UserId { get { return DefineKey("userId", _fieldNameCasing); } }

        public string Department { get { return DefineKey("department", _fieldNameCasing); } }

        public string UsageLocation { get { return DefineKey("usageLocation", _fieldNameCasing); } }

        public string JobTitle { get { return DefineKey("jobTitle", _fieldNameCasing); } }

        public string BusinessPhones { get { return DefineKey("businessphones", _fieldNameCasing); } }

        public string City { get { return DefineKey("city", _fieldNameCasing); } }

        public string State { get { return DefineKey("state", _fieldNameCasing); } }

        public string Country { get { return DefineKey("country", _fieldNameCasing); } }

        public string PostalCode { get { return DefineKey("postalCode", _fieldNameCasing); } }

        public string PreferredLocation { get { return DefineKey("preferredLocation", _fieldNameCasing); } }

        public string AssignedLicenses { get { return DefineKey("AssignedLicenses", _fieldNameCasing); } }

        public string NumberOfLicenses { get { return DefineKey("NumberOfLicenses", _fieldNameCasing); } }

        public string AppRoleAssignments { get { return DefineKey("AppRoleAssignments", _fieldNameCasing); } }

        public string OwnedDevices { get { return DefineKey("OwnedDevices", _fieldNameCasing); } }

        public string RegisteredDevices { get { return DefineKey("RegisteredDevices", _fieldNameCasing); } }

        public string CompanyName { get { return DefineKey("companyName", _fieldNameCasing); } }

        public string DirSyncEnabled { get { return DefineKey("dirSyncEnabled", _fieldNameCasing); } }

        public string MailNickname { get { return DefineKey("mailNickname", _fieldNameCasing); } }

        public string PreferredLanguage { get { return DefineKey("preferredLanguage", _fieldNameCasing); } }

        public string StreetAddress { get { return DefineKey("streetAddress", _fieldNameCasing); } }

        public string OtherMails { get { return DefineKey("otherMails", _fieldNameCasing); } }

        public string ProxyAddresses { get { return DefineKey("proxyAddresses", _fieldNameCasing); } }

        public string Birthday { get { return DefineKey("birthday", _fieldNameCasing); } }

        public string HireDate { get { return DefineKey("hireDate", _fieldNameCasing); } }

        public string Schools { get { return DefineKey("schools", _fieldNameCasing); } }

        public string Skills { get { return DefineKey("skills", _fieldNameCasing); } }

        public string ProvisionedPlans { get { return DefineKey("provisionedPlans", _fieldNameCasing); } }

        public string AgeGroup { get { return DefineKey("ageGroup", _fieldNameCasing); } }

        public string ConsentProvidedForMinor { get { return DefineKey("consentProvidedForMinor", _fieldNameCasing); } }

        public string UserIdentities { get { return DefineKey("userIdentities", _fieldNameCasing); } }

        public string EmployeeId { get { return DefineKey("employeeId", _fieldNameCasing); } }

        public string LegalAgeGroupClassification { get { return DefineKey("legalAgeGroupClassification", _fieldNameCasing); } }

        public string OnPremisesDistinguishedName { get { return DefineKey("OnPremisesDistinguishedName", _fieldNameCasing); } }

        public string ShowInAddressList { get { return DefineKey("showInAddressList", _fieldNameCasing); } }

        public string CreatedDateTime { get { return DefineKey("createdDateTime", _fieldNameCasing); } }

        /// <summary>
        /// Resolves to the same key as Mail, so both names address one stored field.
        /// </summary>
        public string UserGroupUserMail { get { return DefineKey("mail", _fieldNameCasing); } }

        public string AkKey { get { return DefineKey("akkey", _fieldNameCasing); } }

        public string OfficeLocation { get { return DefineKey("officelocation", _fieldNameCasing); } }

        /// <summary>
        /// From here to EntityType the keys ignore the casing and are returned exactly as written,
        /// so a Lower instance still yields "PartitionKey" and "RowKey".
        /// </summary>
        public string PartitionKey { get { return "PartitionKey"; } }

        public string RowKey { get { return "RowKey"; } }

        public string Id { get { return "id"; } }

        public string Content { get { return "content"; } }

        public string ObjectType { get { return "objectType"; } }

        public string OdataType { get { return "odata.type"; } }

        public string UserType { get { return "UserType"; } }

        public string Object { get { return "Object"; } }

        public string SoftDeleted { get { return "SoftDeleted"; } }

        public string SoftDeleteOn { get { return "SoftDeleteOn"; } }

        public string AkLanguageId { get { return "aklanguageid"; } }

        public string SearchIndexSuffix { get { return "searchsuffix"; } }

        public string IsDeleted { get { return "IsDeleted"; } }

        public string EntityType { get { return "EntityType"; } }

        /// <summary>
        /// The group hierarchy keys go back through DefineKey and follow the instance casing.
        /// </summary>
        public string ParentGroupId { get { return DefineKey("parentGroupId", _fieldNameCasing); } }

        public string ParentGroupName { get { return DefineKey("parentGroupName", _fieldNameCasing); } }

        public string ChildGroupId { get { return DefineKey("childGroupId", _fieldNameCasing); } }

        public string ChildGroupName { get { return DefineKey("childGroupName", _fieldNameCasing); } }

        /// <summary>
        /// Set only by the constructor. Every casing-aware property and the Get fallback read it on
        /// each call, so keys are recomputed rather than cached.
        /// </summary>
        private readonly FieldNameCase _fieldNameCasing;

        public PeopleDataKeyFields(FieldNameCase casing)
        {
            _fieldNameCasing = casing;
        }
        /// <summary>
        /// Resolves a field name to its key. A property whose name matches case-insensitively wins,
        /// so Get("surname") on an Upper instance returns "SURNAME" and Get("rowkey") returns
        /// "RowKey". Otherwise the name itself is cased, so Get("nickname") on a Lower instance
        /// returns "nickname". A null key matches no property and reaches DefineKey, which returns
        /// null for Mixed and throws for Lower or Upper.
        /// </summary>
        public string Get(string key)
        {
            var temp = this.GetType();
            // Reflection is repeated on every call. Every public property of this type is a string
            // key, so any match yields a key string.
            var props = temp.GetProperties();
            foreach (var t in props)
            {
                if (string.Compare(t.Name, key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Reads the value through the property getter, so a casing-aware property
                    // still passes through DefineKey here.
                    return t.GetValue(this).ToString();
                }
            }
            return DefineKey(key, _fieldNameCasing);
        }


        /// <summary>
        /// Applies the casing rule. Mixed and any unlisted enum value keep the key as given; Lower
        /// and Upper convert the whole string, e.g. "managerUpn" becomes "managerupn" or
        /// "MANAGERUPN".
        /// </summary>
        private static string DefineKey(string key, FieldNameCase casing)
        {
            switch (casing)
            {
                case FieldNameCase.Mixed:
                    return key;
                case FieldNameCase.Lower:
                    return key.ToLower();
                case FieldNameCase.Upper:
                    return key.ToUpper();
                default:
                    return key;
            }
        }
    }
}

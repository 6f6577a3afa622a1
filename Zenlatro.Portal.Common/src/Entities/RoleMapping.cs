/*
 * Table row mapping a security group to a role and its modules for one subscription, stored in the
 * Roles partition under row key RoleName-SubscriptionId.
 */
using Azure;
using Azure.Data.Tables;
using System.Runtime.Serialization;

namespace Zenlatro.Portal.Common.Entities
{
    public class RoleMapping : ITableEntity, IEntity
    {

        private string _module=string.Empty;
        private string[] _moduleList=Array.Empty<string>();
        public string SecurityGroup { get; set; } = string.Empty;
        public string RoleName { get; set; } = string.Empty;
        public string Type { get; set; } = "RM";
        public string SubscriptionId { get; set; } = string.Empty;
        public string PartitionKey { get; set; } = "Roles";
        public string RowKey { get; set; } = string.Empty;

        /// <summary>
        /// Kept out of table storage by IgnoreDataMember, so Module is the stored form; setting
        /// {"a","b"} sets Module to "a,b", and a null or empty array sets Module to null.
        /// </summary>
        [IgnoreDataMember]
        public string[] ModuleList { 
            get => _moduleList;
            set
            {
                _moduleList = value;
                _module = _moduleList?.Length > 0 ? string.Join(',', _moduleList) : null;
            }
        }
        public string Module {
            get => _module;
            set
            {
                _module = value;
                // Splits on commas, so "a,b" gives {"a","b"}; null or empty gives an empty array.
                _moduleList = !string.IsNullOrEmpty(_module) ? value.Split(',') : Array.Empty<string>() ;
                
            }
        }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }

        public void AssignPartitionKey()
        {
            PartitionKey = "Roles";
        }

        public void AssignRowKey()
        {
            RowKey = RoleName  + "-" + SubscriptionId;
        }
    }
}

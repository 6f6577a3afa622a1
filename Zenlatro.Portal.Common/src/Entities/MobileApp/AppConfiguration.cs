/*
 * Stored app release entry; every row shares one partition and is keyed by bundle id and OS.
 */
using System;

namespace Zenlatro.Portal.Common.Entities.MobileApp;

public class AppConfiguration : AppConfigurationBase, Azure.Data.Tables.ITableEntity, IEntity
{
    public void AssignPartitionKey()
    {
        PartitionKey = "AppConfiguration";
    }

    public void AssignRowKey()
    {
        // Dots become colons, so BundleId "com.app" with OS "iOS" gives "com:app-iOS".
        RowKey = BundleId.Replace(".", ":") + '-' + OS;
    }
}

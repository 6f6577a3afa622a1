/*
 * Option categories numbered 0 to 21 with no gaps, each value set explicitly so reordering members
 * keeps their numbers.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum Options
{
    CustomFilterAssembly = 0,
    ConnectorMode = 1,
    LicenseModule = 2,
    LicenseType = 3,
    MappingFieldSource = 4,
    Region = 5,
    Role = 6,
    Location = 7,
    CosmosContainer = 8,
    AppType = 9,
    FieldNameCasing = 10,
    SmsServiceProvider = 11,
    PushNotificationServiceProvider = 12,
    MobileApps = 13,
    MobileOs = 14,
    MobileLoginUri = 15,
    ContainerBaseImage = 16,
    ProvisioningMode = 17,
    HeadlessVersion = 18,
    AiVersion = 19,

    DC = 20,
    CosmosDb = 21
}

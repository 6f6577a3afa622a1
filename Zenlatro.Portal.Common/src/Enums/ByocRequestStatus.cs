namespace Zenlatro.Portal.Common.Enums;

/// <summary>
/// Numeric gaps let steps be ordered by value; failures sit at 95 and 99, below completion at 100.
/// </summary>
public enum ByocRequestStatus
{
    Uploaded = 0,
    Deployment_Success = 50,
    Provisioning_FrontDoor_Completed = 60,
    Provisioning_Dns_Completed = 70,
    Provisioning_Completed = 90,
    Deployment_Failed = 95,
    Update_Failed = 99,
    Request_Completed = 100,

    // Names used by the BYOC processor; each shares the value of the step it stands for.
    Requested = Uploaded,
    Deploying = Deployment_Success,
    SubdomainUpdating = Provisioning_FrontDoor_Completed,
    SubdomainUpdated = Provisioning_Dns_Completed,
    SiteProvisioning = Provisioning_Completed,
    Failed = Deployment_Failed,
    CustomFilterFailed = Update_Failed,
    Completed = Request_Completed,
    CustomFilterUpdating = SubdomainUpdating,
    CustomFilterUpdated = SubdomainUpdated
}

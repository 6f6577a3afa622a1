/*
 * Where a site is provisioned: Cloud at 0, Sandbox at 1.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum ProvisioningMode
{
    Cloud = 0,
    Sandbox = 1
}

/*
 * Two token audiences, valued 0 and 1; the remaining five names alias them.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum TokenType
{
    AzureManagement,
    MicrosoftGraph,

    Azure = AzureManagement,
    ARMToken = AzureManagement,
    Client = AzureManagement,
    Graph = MicrosoftGraph,
    Application = MicrosoftGraph
}

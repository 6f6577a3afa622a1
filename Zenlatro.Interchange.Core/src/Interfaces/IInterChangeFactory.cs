/*
 * Exposes one read-only getter per service interface, so a consumer can hold a single factory and
 * reach each listed service through it. With no setters, the implementation decides how each
 * instance is built and whether it is shared.
 */
namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// Declares twenty-three service getters. ILandingConfigurationService, though declared
    /// alongside these interfaces, has no getter here.
    /// </summary>
    public interface IInterChangeFactory
    {
        ILoginService LoginService { get; }
        IUserService UserService { get; }
        IConfigurationService ConfigurationService { get; }
        ICollaborationService CollaborationService { get; }
        IAppService AppService { get; }
        IActionService ActionService { get; }
        ISecurityService SecurityService { get; }
        ISearchService SearchService { get; }
        IDecisionService DecisionService { get; }
        IContentTypeService ContentTypeService { get; }
        IContentAppTypeService ContentAppTypeService { get; }
        IManagementAppTypeService ManagementAppTypeService { get; }
        ITermStoreService TermStoreService { get; }
        IInstructionService InstructionService { get; }
        IFormService FormService { get; }
        IConnectorService ConnectorService { get; }
        IPageManagementService PageManagementService { get; }
        IExclusionLibraryService ExclusionLibraryService { get; }
        IWorkflowService WorkflowService { get; }

        IMachineTranslatorService MachineTranslatorService { get;}

        IListService ListService { get; }
        IPersonaService PersonaService { get; }
        IContentDistributionService ContentDistributionService { get; }
    }
}

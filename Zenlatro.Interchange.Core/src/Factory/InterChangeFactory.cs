/*
 * Bundles twenty-four service instances into one object that implements IInterChangeFactory, so
 * callers reach login, user, app, workflow and the other services through a single dependency.
 * Nothing is created here: the constructor stores what it receives and the read-only properties
 * hand the same instances back.
 */
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Core.Factory
{
    public class InterChangeFactory : IInterChangeFactory
    {

        /// <summary>
        /// Arguments are stored without null checks, so a null argument is simply returned as null
        /// by its property. The parameter order differs from the property order, so adding a
        /// service means changing the constructor, its property and every call that passes
        /// arguments by position.
        /// </summary>
        public InterChangeFactory(ILoginService loginService, IUserService userService, IConfigurationService configurationService, ICollaborationService collaborationService, IAppService appService, IActionService actionService, ISecurityService securityService, ISearchService searchService, IDecisionService decisionService, IContentTypeService contentTypeService, ITermStoreService termStoreService, IInstructionService instructionService, IFormService formService, IMachineTranslatorService machineTranslatorService, IConnectorService connectorService, IWorkflowService workflowService, IExclusionLibraryService exclusionLibraryService, ILandingConfigurationService landingConfigurationService, IContentAppTypeService contentAppTypeService, IManagementAppTypeService managementAppTypeService, IListService listService, IPersonaService personaService, IPageManagementService pageManagementService, IContentDistributionService contentDistributionService)
        {
            // Each assignment stores the reference passed in, so the factory and its callers share
            // the same service instances.
            LoginService = loginService;
            UserService = userService;
            ConfigurationService = configurationService;
            CollaborationService = collaborationService;
            AppService = appService;
            ActionService = actionService;
            SecurityService = securityService;
            SearchService = searchService;
            DecisionService = decisionService;
            ContentTypeService = contentTypeService;
            TermStoreService = termStoreService;
            InstructionService = instructionService;
            FormService = formService;
            MachineTranslatorService = machineTranslatorService;
            ConnectorService = connectorService;
            WorkflowService = workflowService;
            ExclusionLibraryService = exclusionLibraryService;
            LandingConfigurationService = landingConfigurationService;
            ContentAppTypeService = contentAppTypeService;
            ManagementAppTypeService = managementAppTypeService;
            ListService = listService;
            PersonaService = personaService;
            PageManagementService = pageManagementService;
            ContentDistributionService = contentDistributionService;
        }

        /// <summary>
        /// Get-only auto-properties: each is set once in the constructor and keeps that reference
        /// for the object's lifetime.
        /// </summary>
        public ILandingConfigurationService LandingConfigurationService { get; }

        public ILoginService LoginService { get; }
        public IUserService UserService { get; }

        public IConfigurationService ConfigurationService { get; }

        public ICollaborationService CollaborationService { get; }

        public IAppService AppService { get; }

        public IActionService ActionService { get; }

        public ISecurityService SecurityService { get; }

        public ISearchService SearchService { get; }

        public IDecisionService DecisionService { get; }
        public IContentTypeService ContentTypeService { get; }
        public ITermStoreService TermStoreService { get; }
        public IInstructionService InstructionService { get; }
        public IFormService FormService { get; }
        public IConnectorService ConnectorService { get; }
        /// <summary>
        /// Listed out of constructor order; constructor arguments are matched to these properties
        /// by the assignments above, not by position.
        /// </summary>
        public IPageManagementService PageManagementService { get; }

        public IWorkflowService WorkflowService { get; }
        public IExclusionLibraryService ExclusionLibraryService { get; }
        public IContentAppTypeService ContentAppTypeService { get; }
        public IManagementAppTypeService ManagementAppTypeService { get; }
        public IMachineTranslatorService MachineTranslatorService { get; }
        public IListService ListService { get; }
        public IPersonaService PersonaService { get; }
        public IContentDistributionService ContentDistributionService { get; }
    }
}

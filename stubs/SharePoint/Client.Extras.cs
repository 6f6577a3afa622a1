// Stand-in for SharePoint CSOM / PnP written for this project: publishing pages, web parts, workflow services, e-mail and discussions, held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Client.Publishing
{
    public class PublishingPageInformation
    {
        public string Name { get; set; }
        public ListItem PageLayoutListItem { get; set; }
    }

    public class PublishingPage : ClientObject
    {
        internal PublishingPage(ListItem item) { ListItem = item; }
        public ListItem ListItem { get; }
    }

    public class PublishingWeb : ClientObject
    {
        readonly Web web;
        PublishingWeb(Web web) { this.web = web; }
        internal override Site SiteRef => web.SiteColl;

        public static PublishingWeb GetPublishingWeb(ClientRuntimeContext context, Web web) => new PublishingWeb(web);

        /// <summary>Adds a page file on the page layout to the web's Pages library (made if missing).</summary>
        public PublishingPage AddPublishingPage(PublishingPageInformation pageInformation)
        {
            var pages = web.ListList.FirstOrDefault(l => l.BaseTemplate == 850 || l.IsLibrary && l.Root.ServerRelativeUrl == web.Prefix + "/Pages") ?? web.Lists.Add(new ListCreationInformation { Title = "Pages", TemplateType = 850, Url = "Pages" });
            var name = pageInformation.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) ? pageInformation.Name : pageInformation.Name + ".aspx";
            var layout = pageInformation.PageLayoutListItem?.File.ServerRelativeUrl;
            var file = pages.Root.AddFile(name, Encoding.UTF8.GetBytes($"<%@ Page Inherits=\"Microsoft.SharePoint.Publishing.TemplateRedirectionPage\" %><!-- layout: {layout} -->"), false);
            if (file.Item != null)
            {
                file.Item["Title"] = System.IO.Path.GetFileNameWithoutExtension(name);
                file.Item["PublishingPageLayout"] = layout;
                file.Item.Update();
            }
            return new PublishingPage(file.Item);
        }
    }

    public class ImageRendition { }

    public static class SiteImageRenditions
    {
        /// <summary>The site's image renditions: none are defined in these sites.</summary>
        public static IList<ImageRendition> GetRenditions(ClientRuntimeContext context) => new List<ImageRendition>();
    }
}

namespace Microsoft.SharePoint.Client.WebParts
{
    public enum PersonalizationScope { User = 0, Shared = 1 }

    [JsonObject(MemberSerialization.OptIn)]
    public class WebPart : ClientObject
    {
        [JsonProperty] internal string Xml;
        public string Title => XElement.Parse(Xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "Title" || (e.Name.LocalName == "property" && (string)e.Attribute("name") == "Title"))?.Value;
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class WebPartDefinition : ClientObject
    {
        [JsonProperty] internal File File;
        [JsonProperty] public Guid Id { get; internal set; } = Guid.NewGuid();
        [JsonProperty] public WebPart WebPart { get; internal set; }
        [JsonProperty] internal string ZoneId;
        [JsonProperty] internal int ZoneIndex;
        public void DeleteWebPart() => File?.WebPartList.Remove(this);
    }

    public class LimitedWebPartManager : ClientObject
    {
        readonly File file;
        internal LimitedWebPartManager(File file) { this.file = file; }
        internal override Site SiteRef => file.SiteColl;
        public ClientObjectCollection<WebPartDefinition> WebParts => new ClientObjectCollection<WebPartDefinition>(file.SiteColl, () => file.WebPartList);

        public WebPartDefinition ImportWebPart(string webPartXml)
        {
            XElement.Parse(webPartXml);
            return new WebPartDefinition { WebPart = new WebPart { Xml = webPartXml } };
        }

        public WebPartDefinition AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            var def = new WebPartDefinition { File = file, WebPart = webPart, ZoneId = zoneId, ZoneIndex = zoneIndex };
            file.WebPartList.Add(def);
            return def;
        }
    }
}

namespace Microsoft.SharePoint.Client
{
    public partial class Web
    {
        [JsonProperty] internal List<WorkflowServices.WorkflowDefinition> WorkflowDefinitions = new List<WorkflowServices.WorkflowDefinition>();
        [JsonProperty] internal List<WorkflowServices.WorkflowSubscription> WorkflowSubscriptions = new List<WorkflowServices.WorkflowSubscription>();
        [JsonProperty] internal List<WorkflowServices.WorkflowInstance> WorkflowInstances = new List<WorkflowServices.WorkflowInstance>();
    }

    public partial class File
    {
        [JsonProperty] internal List<WebParts.WebPartDefinition> WebPartList = new List<WebParts.WebPartDefinition>();
        /// <summary>
        /// The scope argument is ignored here, so user and shared scope give the same web parts.
        /// The real manager works on either the personal or the shared view of the page, depending
        /// on the scope.
        /// </summary>
        public WebParts.LimitedWebPartManager GetLimitedWebPartManager(WebParts.PersonalizationScope scope) => new WebParts.LimitedWebPartManager(this);
    }
}

namespace Microsoft.SharePoint.Client.WorkflowServices
{
    public enum WorkflowStatus { NotStarted = 0, Started = 1, Suspended = 2, Canceling = 3, Canceled = 4, Terminated = 5, Completed = 6 }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class WorkflowDefinition : ClientObject
    {
        WorkflowDefinition() { }
        public WorkflowDefinition(ClientRuntimeContext context) { }
        [JsonProperty] public Guid Id { get; set; }
        [JsonProperty] public string DisplayName { get; set; }
        [JsonProperty] public bool Published { get; internal set; }
    }

    public class WorkflowDefinitionCollection : ClientObjectCollection<WorkflowDefinition>
    {
        internal WorkflowDefinitionCollection(Site site, IEnumerable<WorkflowDefinition> items) : base(site, () => items) { }
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class WorkflowSubscription : ClientObject
    {
        WorkflowSubscription() { }
        public WorkflowSubscription(ClientRuntimeContext context) { }
        [JsonProperty] public Guid Id { get; internal set; }
        [JsonProperty] public string Name { get; set; }
        [JsonProperty] public Guid DefinitionId { get; set; }
        [JsonProperty] public bool Enabled { get; set; }
        [JsonProperty] internal Guid EventSourceId { get; set; }
        /// <summary>Kept in the subscription's properties, as SharePoint does: "WorkflowStart#;ItemAdded#;".</summary>
        public IEnumerable<string> EventTypes
        {
            get => PropertyDefinitions.TryGetValue(EventTypeProperty, out var events) ? events.Split(new[] { "#;" }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            set => PropertyDefinitions[EventTypeProperty] = string.Concat(value.Select(e => e + "#;"));
        }
        const string EventTypeProperty = "SharePointWorkflowContext.Subscription.EventType";
        [JsonProperty] public IDictionary<string, string> PropertyDefinitions { get; } = new Dictionary<string, string>();
        public void SetProperty(string name, string value) => PropertyDefinitions[name] = value;
    }

    public class WorkflowSubscriptionCollection : ClientObjectCollection<WorkflowSubscription>
    {
        internal WorkflowSubscriptionCollection(Site site, IEnumerable<WorkflowSubscription> items) : base(site, () => items) { }
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class WorkflowInstance : ClientObject
    {
        [JsonProperty] public Guid Id { get; internal set; }
        [JsonProperty] public Guid WorkflowSubscriptionId { get; internal set; }
        [JsonProperty] public WorkflowStatus Status { get; internal set; }
        [JsonProperty] public string FaultInfo { get; internal set; } = "";
        [JsonProperty] public DateTime LastUpdated { get; internal set; }
        [JsonProperty] internal Guid ListId; [JsonProperty] internal int ItemId;
    }

    public class WorkflowInstanceCollection : ClientObjectCollection<WorkflowInstance>
    {
        internal WorkflowInstanceCollection(Site site, IEnumerable<WorkflowInstance> items) : base(site, () => items) { }
    }

    /// <summary>Workflow services of a web: the definitions saved and published to it, the subscriptions of its lists and the instances started on their items, all kept with the web. No workflow engine runs them: an instance stays as it was started until it is terminated.</summary>
    public class WorkflowServicesManager : ClientObject
    {
        internal readonly Web Web;
        public WorkflowServicesManager(ClientRuntimeContext context, Web web) { Web = web; }
        internal override Site SiteRef => Web.SiteColl;
        /// <summary>
        /// True here only once the web holds at least one workflow definition. The real property
        /// reports whether the web is connected to a workflow service, whatever definitions exist.
        /// </summary>
        public bool IsConnected => Web.WorkflowDefinitions.Count > 0;

        public WorkflowDeploymentService GetWorkflowDeploymentService() => new WorkflowDeploymentService(this);
        public WorkflowSubscriptionService GetWorkflowSubscriptionService() => new WorkflowSubscriptionService(this);
        public WorkflowInstanceService GetWorkflowInstanceService() => new WorkflowInstanceService(this);
    }

    public class WorkflowDeploymentService : ClientObject
    {
        readonly Web web;
        internal WorkflowDeploymentService(WorkflowServicesManager m) { web = m.Web; }
        internal override Site SiteRef => web.SiteColl;
        public WorkflowDefinitionCollection EnumerateDefinitions(bool publishedOnly) => new WorkflowDefinitionCollection(SiteRef, web.WorkflowDefinitions.Where(d => d.Published || !publishedOnly).ToList());

        /// <summary>Saves a definition (as a draft until published); a new one gets its id here.</summary>
        public ClientResult<Guid> SaveDefinition(WorkflowDefinition definition)
        {
            if (definition.Id == Guid.Empty) definition.Id = Guid.NewGuid();
            if (!web.WorkflowDefinitions.Contains(definition)) web.WorkflowDefinitions.Add(definition);
            return new ClientResult<Guid>(definition.Id);
        }

        public void PublishDefinition(Guid definitionId)
        {
            var definition = web.WorkflowDefinitions.FirstOrDefault(d => d.Id == definitionId);
            if (definition == null) ClientRuntimeContext.Fail("Workflow definition not found.");
            else definition.Published = true;
        }
    }

    public class WorkflowSubscriptionService : ClientObject
    {
        readonly Web web;
        internal WorkflowSubscriptionService(WorkflowServicesManager m) { web = m.Web; }
        internal override Site SiteRef => web.SiteColl;

        public WorkflowSubscriptionCollection EnumerateSubscriptionsByList(Guid listId) => new WorkflowSubscriptionCollection(SiteRef, web.WorkflowSubscriptions.Where(s => s.EventSourceId == listId).ToList());
        public WorkflowSubscription GetSubscription(Guid subscriptionId) => web.WorkflowSubscriptions.FirstOrDefault(s => s.Id == subscriptionId) ?? Site.Missing("Subscription not found.", new WorkflowSubscription(null));

        /// <summary>Subscribes a list to a definition of the web.</summary>
        public ClientResult<Guid> PublishSubscriptionForList(WorkflowSubscription subscription, Guid listId)
        {
            if (!web.WorkflowDefinitions.Any(d => d.Id == subscription.DefinitionId)) ClientRuntimeContext.Fail("Workflow definition not found.");
            else
            {
                if (subscription.Id == Guid.Empty) subscription.Id = Guid.NewGuid();
                subscription.EventSourceId = listId;
                if (!web.WorkflowSubscriptions.Contains(subscription)) web.WorkflowSubscriptions.Add(subscription);
            }
            return new ClientResult<Guid>(subscription.Id);
        }
    }

    public class WorkflowInstanceService : ClientObject
    {
        readonly Web web;
        internal WorkflowInstanceService(WorkflowServicesManager m) { web = m.Web; }
        internal override Site SiteRef => web.SiteColl;

        public WorkflowInstanceCollection EnumerateInstancesForListItem(Guid listId, int itemId) => new WorkflowInstanceCollection(SiteRef, web.WorkflowInstances.Where(r => r.ListId == listId && r.ItemId == itemId).ToList());
        public WorkflowInstance GetInstance(Guid instanceId) => web.WorkflowInstances.FirstOrDefault(r => r.Id == instanceId) ?? Site.Missing("Workflow instance not found.", new WorkflowInstance());

        /// <summary>Records an instance of the subscription on the list item, started.</summary>
        public ClientResult<Guid> StartWorkflowOnListItem(WorkflowSubscription subscription, int itemId, IDictionary<string, object> payload)
        {
            if (subscription.ServerObjectIsNull == true) return new ClientResult<Guid>(Guid.Empty);
            var list = web.ListList.FirstOrDefault(l => l.Id == subscription.EventSourceId);
            if (list == null || !list.Items.Any(i => i.Id == itemId)) { ClientRuntimeContext.Fail("Item does not exist. It may have been deleted by another user."); return new ClientResult<Guid>(Guid.Empty); }
            var run = new WorkflowInstance { Id = Guid.NewGuid(), WorkflowSubscriptionId = subscription.Id, Status = WorkflowStatus.Started, LastUpdated = DateTime.Now, ListId = list.Id, ItemId = itemId };
            web.WorkflowInstances.Add(run);
            return new ClientResult<Guid>(run.Id);
        }

        public void TerminateWorkflow(WorkflowInstance instance) { instance.Status = WorkflowStatus.Terminated; instance.LastUpdated = DateTime.Now; }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }
    public enum PrincipalSource { None = 0, UserInfoList = 1, Windows = 2, MembershipProvider = 4, RoleProvider = 8, All = 15 }

    public class EmailProperties
    {
        public string From { get; set; }
        public IEnumerable<string> To { get; set; }
        public IEnumerable<string> CC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    public static class Utility
    {
        /// <summary>Mail SharePoint has sent (it goes no further than this outbox).</summary>
        internal static readonly List<EmailProperties> Outbox = new List<EmailProperties>();

        public static void SendEmail(ClientRuntimeContext context, EmailProperties properties)
        {
            if (properties.To == null || !properties.To.Any()) { ClientRuntimeContext.Fail("A recipient must be specified."); return; }
            lock (Outbox) Outbox.Add(properties);
        }

        /// <summary>A discussion is a folder item in a discussion board.</summary>
        public static ListItem CreateNewDiscussion(ClientRuntimeContext context, List list, string title)
        {
            var item = list.AddItem(new ListItemCreationInformation { UnderlyingObjectType = FileSystemObjectType.Folder, LeafName = title });
            item["Title"] = title;
            item["ContentTypeId"] = "0x012002";
            return item;
        }

        /// <summary>A reply is an item inside the discussion's folder.</summary>
        public static ListItem CreateNewDiscussionReply(ClientRuntimeContext context, ListItem parent)
        {
            var item = parent.List.AddItem(new ListItemCreationInformation { FolderUrl = parent.FolderObj?.ServerRelativeUrl });
            item["ContentTypeId"] = "0x0107";
            item["ParentItemID"] = parent.Id;
            return item;
        }
    }
}

namespace Microsoft.SharePoint.Client.Sharing
{
    /// <summary>Sharing types: none are used; the namespace is imported.</summary>
    static class Unused { }
}

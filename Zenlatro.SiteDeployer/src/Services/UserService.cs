using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;

namespace Zenlatro.SiteDeployer.Services
{
    public class UserService : SPWrapperBase
    {
        public string AssetDirectory { get; set; }

        public void AddGroups()
        {
            try
            {
                List<UserGroupData> groups = GetGroups();
                using (var ctx = GetConsoleClientContext())
                {
                    AddGroupsToSite(ctx, groups);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public User GetCurrentUser()
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = ctx.Web;
                ctx.Load(web);
                ctx.ExecuteQuery(string.Empty);
                var currentUser = web.CurrentUser;
                ctx.Load(currentUser);
                ctx.ExecuteQuery(string.Empty);
                return currentUser;
            }
        }

        private List<UserGroupData> GetGroups()
        {
            var returnList = new List<UserGroupData>();
            try
            {
                var path = this.EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\SecurityGroups\\groups.xml";
                XmlDocument xmlDoc = new XmlDocument();
                var xml = System.IO.File.ReadAllText(path);
                xmlDoc.LoadXml(xml); //load the XmlDocument with the XML.
                string xpath = "/groups/group";
                XmlNodeList xmlnode = xmlDoc.SelectNodes(xpath);
                foreach (XmlNode node in xmlnode)
                {
                    var name = node.Attributes["name"] != null
                        ? node.Attributes["name"].Value
                        : node.Attributes["Name"]?.Value;
                    var permissions = node.Attributes["permissions"] != null
                        ? node.Attributes["permissions"].Value
                        : node.Attributes["permissions"]?.Value;
                    var description = node.Attributes["description"] != null
                        ? node.Attributes["description"].Value
                        : node.Attributes["description"]?.Value;
                    var group = new UserGroupData { Name = name, Permissions = permissions, Description = description };
                    returnList.Add(group);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return returnList;
        }

        private void AddGroupsToSite(ClientContext ctx, List<UserGroupData> list)
        {
            var web = GetWeb(ctx);
            var user = web.CurrentUser;
            ctx.Load(web);
            ctx.Load(web.AssociatedOwnerGroup);
            ctx.Load(web.SiteGroups);
            ctx.Load(user);
            ctx.ExecuteQuery(string.Empty);
            foreach (var userGr in list)
            {
                try
                {
                    Group group = null;
                    var groupName = ReplaceTokens(userGr.Name, web);
                    var groupDescription = ReplaceTokens(userGr.Description ?? string.Empty, web);
                    if (!web.GroupExists(groupName))
                    {
                        group = web.AddGroup(groupName, groupDescription, false, true, false);
                        ctx.Load(group);
                        ctx.ExecuteQuery(string.Empty);
                        RoleType role = RoleType.Reader;
                        switch (userGr.Permissions.ToLower())
                        {
                            case "read":
                                role = RoleType.Reader;
                                break;
                            case "contribute":
                                role = RoleType.Contributor;
                                break;
                            case "approve":
                                role = RoleType.Editor;
                                break;
                            case "design":
                                role = RoleType.WebDesigner;
                                break;
                            case "full control":
                                role = RoleType.Administrator;
                                break;
                        }

                        web.AddPermissionLevelToGroup(groupName, role);
                        group.Users.AddUser(user);
                        ctx.ExecuteQuery(string.Empty);
                        var owner = web.AssociatedOwnerGroup;
                        group.Owner = owner;
                        group.Update();
                        ctx.ExecuteQuery(string.Empty);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        private string ReplaceTokens(string text, Web web)
        {
            text = text.Replace("{SiteTitle}", web.Title);
            return text;
        }
    }
}

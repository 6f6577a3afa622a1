/*
 * Decides whether a user holds a permission on an app by comparing the user's groups with the app
 * configuration's authorized roles. Only ObjectType.App is evaluated, so any other object type
 * returns false. The named principal's groups are used, or the current user's when the principal
 * is empty. Every overload and legacy CheckAppSecurity method turns enum permissions into their
 * names and an absent principal into an empty string, and all of them end in the four-argument
 * string overload.
 */
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Security;
using Zenlatro.Interchange.Core.Interfaces;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Services
{
  public class SecurityService : BaseService, ISecurityService
  {

    /// <summary>
    ///Check to see if a given user / principal has permission to get, create, edit, delete an AuthorType, etc...
    /// </summary>
    /// <param name="principal"></param>
    /// <param name="permission"></param>            
    /// <returns></returns>
    public bool CheckSecurity(string principal, string permission, ObjectType objectType, Interchange.Core.Entities.App app)
    {
      // Starts as denied, so a non-App object type or a missing app configuration returns false.
      bool isAllowed = false;

      if (objectType == ObjectType.App)
      {
        // A principal (an e-mail) is checked by that user's groups, else the current user's.
        List<string> userGroupList = string.IsNullOrEmpty(principal) ? UserServiceInstance.GetCurrentUserGroups() : UserServiceInstance.GetUserGroupsForUser(principal);

        List<string> appGroupList = new List<string>();
        AppConfiguration appConfig = AppServiceInstance.GetItemConfiguration(app);
        if (appConfig != null)
        {
          Zenlatro.Logging.TraceEvents.Log.Debug(string.Format("SecurityService.CheckSecurity appConfig != null  appConfig.InstanceId=>{0}, appConfig.Authorization.Count=>{1}", appConfig.InstanceId, appConfig.Authorization.Count));
          // Only roles holding the requested permission count.
          appConfig.Authorization.FindAll(x => string.Equals(x.Permission.ToString(), permission, System.StringComparison.OrdinalIgnoreCase)).ForEach(auth =>
          {
            // Several authorization entries with the same role add duplicates, which only cost
            // extra lookups in the group match.
            appGroupList.Add(auth.Role);
          });

          // An empty role list or an empty user group list gives false.
          isAllowed = DoesUserExistInGroups(userGroupList, appGroupList);
        }
        else
        {
          Zenlatro.Logging.TraceEvents.Log.Debug("SecurityService.CheckSecurity appConfig is null");
        }
      }

      return isAllowed;
    }

    public bool CheckSecurity(string permission, ObjectType objectType, Interchange.Core.Entities.App app)
    {
      // An empty principal makes the main overload look up the current user's groups.
      string principal = "";

      return CheckSecurity(principal, permission, objectType, app);
    }


    public bool CheckSecurity(string principal, Interchange.Core.Entities.Security.StandardPermission permission, ObjectType objectType, Interchange.Core.Entities.App app)
    {
      // The enum name becomes the permission text, which is matched case-insensitively against
      // each authorization entry's Permission.ToString().
      return CheckSecurity(principal, permission.ToString(), objectType, app);
    }


    public bool CheckSecurity(StandardPermission permission, ObjectType objectType, Interchange.Core.Entities.App app)
    {
      return CheckSecurity(permission.ToString(), objectType, app);
    }

    #region Legacy App Methods

    /// <summary>
    /// The legacy wrappers only fix the object type to App and forward their arguments unchanged.
    /// </summary>
    public bool CheckAppSecurity(string principal, string permission, Interchange.Core.Entities.App app)
    {
      return CheckSecurity(principal, permission, ObjectType.App, app);

    }

    public bool CheckAppSecurity(string permission, Interchange.Core.Entities.App app)
    {
      return CheckSecurity(permission, ObjectType.App, app);

    }

    public bool CheckAppSecurity(string principal, StandardPermission permission, Interchange.Core.Entities.App app)
    {
      return CheckSecurity(principal, permission, ObjectType.App, app);

    }

    public bool CheckAppSecurity(StandardPermission permission, Interchange.Core.Entities.App app)
    {
      return CheckSecurity(permission, ObjectType.App, app);
    }
    #endregion

    /// <summary>
    /// Returns true at the first permitted group that the user belongs to, using exact,
    /// case-sensitive string matching. For example, user groups {Editors, Staff} and permitted
    /// {Admins, Staff} give true at Staff.
    /// </summary>
    private bool DoesUserExistInGroups(List<string> userGroupList, List<string> permittedGroupList) {

      bool exists = false;
      Zenlatro.Logging.TraceEvents.Log.Debug("SecurityService.DoesUserExistInGroups");
      Zenlatro.Logging.TraceEvents.Log.Debug(string.Format("SecurityService.DoesUserExistInGroups userGroupList Count =>{0}", userGroupList.Count));
      Zenlatro.Logging.TraceEvents.Log.Debug(string.Format("SecurityService.DoesUserExistInGroups permittedGroupList Count =>{0}", permittedGroupList.Count));
      foreach (string group in permittedGroupList)
      {
        if (userGroupList.Contains(group))
        {
          exists = true;
          break;
        }
      }


      return exists;
    }
  }
}

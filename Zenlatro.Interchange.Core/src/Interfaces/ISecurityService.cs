/*
 * Declares bool permission checks in eight overloads built from three choices: object-level
 * CheckSecurity or app-level CheckAppSecurity, a permission given as a string or a
 * StandardPermission, and an explicit principal or none. Overloads without a principal leave it to
 * the implementation to decide whose rights are checked.
 */
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Security;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ISecurityService
    {
        bool CheckSecurity(string principal, string permission, ObjectType objectType, App app);

        bool CheckSecurity(string permission, ObjectType objectType, App app);

        bool CheckSecurity(string principal, StandardPermission permission, ObjectType objectType, App app);

        bool CheckSecurity(StandardPermission permission, ObjectType objectType, App app);

        bool CheckAppSecurity(string principal, string permission, App app);

        bool CheckAppSecurity(string permission, App app);

        bool CheckAppSecurity(string principal, StandardPermission permission, App app);

        bool CheckAppSecurity(StandardPermission permission, App app);
    }
}

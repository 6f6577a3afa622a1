/*
 * Declares sign-in by user name and password, by a host and three token arguments, and from a mail
 * client tagged with a token identifier, plus sign-out for that identifier. The four sign-in and
 * sign-out calls return a bool, and GetRedirectedUrl returns a string for a host.
 */
namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ILoginService
    {
        bool SignIn(string host, string userName, string password);
        bool SignInViaToken(string host, string wa, string wctx, string wresult);
        bool SignInFromMailClient(string host, string userName, string password, string tokenIdentifier);
        bool SignOutFromMailClient(string tokenIdentifier);
        string GetRedirectedUrl(string host);
    }
}

// Stand-in for Microsoft.Azure.ActiveDirectory.GraphClient (not served): the client's constructor, the one member the code calls.
using System;
using System.Threading.Tasks;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    public class ActiveDirectoryClient
    {
        public ActiveDirectoryClient(Uri serviceRoot, Func<Task<string>> accessTokenGetter)
        {
            ServiceRoot = serviceRoot ?? throw new ArgumentNullException(nameof(serviceRoot));
            AccessTokenGetter = accessTokenGetter ?? throw new ArgumentNullException(nameof(accessTokenGetter));
        }

        public Uri ServiceRoot { get; }
        public Func<Task<string>> AccessTokenGetter { get; }
    }
}

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    // filter to remove/add/replace list items before searching
    public enum FilterOperator
    {
        /// <summary>
        /// Equals is 0 and so is the default when no operator is given.
        /// </summary>
        Equals,
        StartsWith,
        EndsWith,
        Contains,
        JsonPath,
        NotEquals,
        IndexOf,
        ContainsForApproleAssignment,
        ContainsForUserGroupMemberId
    }
}

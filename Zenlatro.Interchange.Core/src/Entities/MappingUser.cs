namespace Zenlatro.Interchange.Core.Entities
{
    //
    //  Entity
    //
    [System.Serializable()]
    public class MappingUser
    {
        /// <summary>
        /// SharePoint Login Name or Membership Username
        /// </summary>
        public string LoginName { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// SharePoint Group or User Id
        /// </summary>
        public int Id { get; set; }

        public string Email { get; set; }
        /// <summary>
        /// Returns normalized user-principal-name value.
        /// For SharePoint claims format, read user-principal-name (upn) from claim string (for example: "i:0#.w|domain\upn")
        /// or for Non-SharePoint format, normalize user email
        /// </summary>
        /// <param name="loginName"></param>
        /// <param name="email"></param>
        /// <returns></returns>
        public static string NormalizeUserPrincipalName(string loginName, string email)
        {
            // A null or empty loginName falls back to the lowercased email. A null email returns
            // null.
            if (string.IsNullOrEmpty(loginName))
            {
                return email?.ToLower();
            }

            // Keeps the text after the last '|', so "a|B|C" gives "c". A name without '|' is
            // returned whole. Lowercasing uses the current culture.
            string[] parts = loginName.Split('|');
            return parts[parts.Length-1].ToLower();
        }
    }
}

namespace Zenlatro.SiteDeployer.Services
{
	public class UserGroupData
	{
		public string Name { get; set; }
		/// <summary>
		/// Permissions is kept as plain text, with no parsing or validation in this class.
		/// </summary>
		public string Permissions { get; set; }
		public string Description { get; set; }
	}
}

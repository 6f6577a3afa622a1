using System.Web;

namespace Zenlatro.SiteDeployer.Services
{
	public class SiteColumnData
	{
		public string Name { get; set; }
		/// <summary>
		/// Xml is held as raw text; nothing here checks that it is well-formed.
		/// </summary>
		public string Xml { get; set; }
		public string Description { get; set; }
	}
}

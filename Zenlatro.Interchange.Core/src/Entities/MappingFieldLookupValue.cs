/*
 * Serializable wrapper holding a single lookup identifier as a string.
 */
using System;

namespace Zenlatro.Interchange.Core.Entities
{
	/// <summary>
	/// MappingFieldLookupValue class
	/// </summary>
	[Serializable]
	public class MappingFieldLookupValue
	{
		public string LookupId { get; set; }
	}
}

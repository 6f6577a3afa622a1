/*
 * Data contracts for page provisioning: a saved layout, a container layout, a page layout and a
 * page type definition. Every member is a string marked DataMember with no default, so unset
 * members stay null.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{

	/// <summary>
	/// SavedLayout class
	/// </summary>
	[DataContract]
	[Serializable]
	public class SavedLayout
	{
		[DataMember]
		public String PageLayoutId{ get; set; }

		[DataMember]
		public String PageLayoutTitle { get; set; }

		[DataMember]
		public String PageLayout { get; set; }

		/// <summary>
		/// Both SavedLayout and PageLayout carry this id alongside PageLayoutId, so each holds two
		/// separate identifiers.
		/// </summary>
		[DataMember]
		public String SPPageLayoutId { get; set; }
	}



	/// <summary>
	/// ContainerLayout class
	/// </summary>
	[DataContract]
	[Serializable]
	public class ContainerLayout
	{
		[DataMember]
		public String LayoutId { get; set; }

		[DataMember]
		public String LayoutTitle { get; set; }

		[DataMember]
		public String LayoutClass { get; set; }

		/// <summary>
		/// Zones are held in one string, not in a collection.
		/// </summary>
		[DataMember]
		public String LayoutZones { get; set; }

		[DataMember]
		public String LayoutTemplate { get; set; }
	}



	/// <summary>
	/// PageLayout class
	/// </summary>
	[DataContract]
	[Serializable]
	public class PageLayout
	{
		[DataMember]
		public String PageLayoutId { get; set; }

		[DataMember]
		public String PageLayoutTitle { get; set; }

		[DataMember]
		public String PageLayoutImage { get; set; }

		[DataMember]
		public String PageLayoutTemplate { get; set; }

		[DataMember]
		public String SPPageLayoutId { get; set; }

		/// <summary>
		/// Held as a string, so ordering by it compares text unless it is converted first; as text,
		/// "10" sorts before "9".
		/// </summary>
		[DataMember]
		public String DisplayOrder { get; set; }
	}



	/// <summary>
	/// PageTypeObject class
	/// </summary>
	[DataContract]
	[Serializable]
	public class PageTypeObject
	{
		[DataMember]
		public string PageType { get; set; }

		[DataMember]
		public string ReferenceList { get; set; }

		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public string PageTypeDefinition { get; set; }
        
		/// <summary>
		/// Any extra columns are also packed into one string rather than a list.
		/// </summary>
		[DataMember]
		public string AdditionalSelectColumns { get; set; }        
    }

}

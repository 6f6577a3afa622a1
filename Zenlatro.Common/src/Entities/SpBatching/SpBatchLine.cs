using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.SpBatching
{
	public abstract class SpBatchLine
	{
		/// <summary>
		/// Abstract method that gets a full batch line string that corresponds to a single GET request - batch depending on type.
		/// </summary>
		/// <returns></returns>
		public abstract String BuildBatchLineRequest(String siteUrl);

		/// <summary>
		/// Used to build list of distinct Id and List Title (or list name).
		/// </summary>
		public SpBatchLine()
		{

		}

		public SpBatchLine(String listNameOrId)
		{
			ListNameOrId = listNameOrId;
		}

		public SpBatchLine(String listNameOrId, String itemId)
			: this(listNameOrId)
		{
			ItemId = itemId;
		}

		public String Status { get; set; } = "Awaiting Execution";
		public String ItemId { get; }
		public String ListNameOrId { get; }
		/// <summary>
		/// A line counts as errored unless it is still pending or its status text contains 200, 201
		/// or 204.
		/// </summary>
		public Boolean IsErrored => Status == "Awaiting Execution" || Status.Contains("200") || Status.Contains("201") || Status.Contains("204") ? false : true;
		[JsonIgnore] public Dictionary<string, object> Payload { get; set; }
		[JsonIgnore] public String RefId { get; set; }
		[JsonIgnore] public String PayloadAsJson => Newtonsoft.Json.JsonConvert.SerializeObject(Payload);
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))] public BatchLineAction Action { get; set; }
		public dynamic Response { get; set; }


		/// <summary>
		/// Build HTTP REST Method (ex: GetById('{0}')) by detecting if List Name or ID is provided.
		/// </summary>
		/// <returns></returns>
		protected String ResolveRestMethodForGetList()
		{
			// A GUID is addressed by id. Anything else is treated as a title, with quotes doubled
			// to escape them.
			return Guid.TryParse(ListNameOrId, out var g) //if is a valid Guid, resolve to GetById(), alternatively GetByTitle()
				? "GetById('" + ListNameOrId + "')"
				: "GetByTitle('" + ListNameOrId?.Replace("'", "''") + "')";
		}

		public override string ToString()
		{
			return $"ItemId: {ItemId}; List: {ListNameOrId} ;Action: {Action}; Status: {Status}";
		}
	}
}

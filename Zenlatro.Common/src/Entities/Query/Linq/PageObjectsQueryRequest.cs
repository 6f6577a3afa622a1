/*
 * Data contract request holding filter rows, sort, selected fields, persona choice ("All" by
 * default) and a row count (50 by default), with a one-line text summary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Query.Linq
{
    [Serializable]
	[DataContract]
    public class PageObjectsQueryRequest
	{
		[DataMember]
		public List<FilterExpression> Filters { get; set; }

		[DataMember]
		public string OrderBy { get; set; }

		[DataMember]
		public string SelectFields { get; set; }

		[DataMember]
		public string Personas { get; set; } = "All";

		[DataMember]
		public int Top { get; set; } = 50;

		public override string ToString()
		{
			string filtersAsString = string.Empty;
			// Null Filters leave the filter part empty; otherwise each filter is followed by "; ".
			this.Filters?.ForEach(f =>
			{
				filtersAsString += f.ToString() + "; ";
			});
			return $"Personas:{this.Personas}, Filters:{filtersAsString}, OrderBy:{this.OrderBy}, SelectFields:{this.SelectFields}, Top: {this.Top}";
		}
	}
}

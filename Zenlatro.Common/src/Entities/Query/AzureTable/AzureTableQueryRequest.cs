/*
 * Carries the parts of an Azure Table query produced by the request builder: filter text, names of
 * properties to return, the keyword mode flag and paging.
 */
using System;

namespace Zenlatro.Common.Entities.Query.AzureTable
{
    [Serializable]
    public class AzureTableQueryRequest
    {
      public string QueryText { get; set; }

        public string[] ReturnProperties { get; set; }

        public bool ImplicitAnd { get; set; }

   
        public Paging Paging { get; set; }
    }
}

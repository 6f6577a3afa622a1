/*
 * Carries a finished query: its text, the property names to return, the keyword mode flag, paging
 * and a field prefix.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Json
{
    [Serializable]
    public class JsonQueryPathRequest
    {
        public string QueryText { get; set; }
        public string[] ReturnProperties { get; set; }
        public bool ImplicitAnd { get; set; }
        public Paging Paging { get; set; }

        public string FieldPrefix { get; set; }
    }
}

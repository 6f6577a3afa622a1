 /*
  * Holds the settings of a search call, parsed from a function name and a query string. Parse
  * stores both and rejects functions other than query, suggest and notification. It then fills the
  * term, refiners, app ids, paging, current-user flag and count flag from their query-string keys,
  * keeping the constructor defaults wherever a key is absent. GetApps runs after GetRefiners, so
  * an appid parameter replaces any app ids gathered from the refiner string. Action and every
  * parsing step read QueryString, which is null until Parse sets it.
  */
 using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

using Zenlatro.Common.Entities.Query.Kql;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query
{
    [Serializable]
    public class SearchProperties
    {
        public SearchProperties()
        {
            Categories = new List<string>();
            PageNum = 1;
            // This sets PageSize to 20, overriding the field initializer's 10 for every instance
            // built through this constructor.
            PageSize = 20;
            CurrentUser = false;
            Refiners = new List<Refinement>();
            AppIdList = new List<string>();
            SelectFields = new List<string>();
        }

        private NameValueCollection QueryString { get; set; }

        public string Function { get; set; }

        public string Term { get; set; }

        public List<string> Categories { get; set; }

        public int PageNum { get; set; }

        public bool FetchCount { get; set; }

        private int _pageSize = 10;
        public int PageSize { get { return _pageSize; } set { _pageSize = value; } }

        public bool CurrentUser { get; set; }

        // Used for refinement
        public List<Refinement> Refiners { get; set; }

        // Used to refine by Apps
        public List<string> AppIdList { get; set; }
        public bool ApplyLanguageFilter { get; set; } = true;

        public bool AdvanceSearch { get; set; } 

        /// <summary>
        /// The constructor does not initialise this list, so it stays null unless assigned.
        /// </summary>
        public List<AdvancedFilter> AdvancedFilters { get; set; }

        public bool SkipAppManagerFilters { get; set; } = false;

        public bool IsRecursive { get; set; } = false;

        public string Action
        {
            get
            {
                // Returns the value of the first query-string entry, or an empty string when there
                // are none; for example, querytext=x&pagenum=2 gives x.
                return QueryString.Count > 0 ? QueryString[0] : "";
            }
        }

        public List<string> SelectFields { get; set; }
        public OrderBy SortOrder { get; set; }

        public string folderServerRelativeUrl { get; set; }

        public void Parse(string id, NameValueCollection queryString)
        {
            // QueryString has to be set first, because every step below reads it.
            QueryString = queryString;
            Function = id;

            AssertFunction();
            GetRefiners();
            GetSearchTerm();
            GetPagingInfo();
            GetApps();
            GetMisc();
            GetCount();         
        }

        protected void AssertFunction()
        {
            // The comparison is ordinal and case-sensitive, so Query with a capital letter is
            // rejected.
            if (!FunctionSupported())
                throw new Exception("Not supported");
        }

        protected void GetSearchTerm()
        {
            char[] charsToTrim = { '\'' };
            // querytext is required, since it is trimmed without a null check. Leading and
            // trailing single quotes are stripped before URL-decoding, so 'red%20car' becomes red
            // car.
            Term = WebUtility.UrlDecode(QueryString["querytext"].TrimStart(charsToTrim).TrimEnd(charsToTrim));
        }

        protected void GetCount()
        {
            // Defaults to true; a present value goes through Convert.ToBoolean, which accepts true
            // or false in any case and throws FormatException for anything else.
            FetchCount = true;
            if (QueryString["count"] != null)
            {
                FetchCount = Convert.ToBoolean(QueryString["count"]);
            }
        }

        /// <summary>
        /// Extracts values from Refiner string to send with query
        /// Ex: refiner=fileextension=png&fileextension=gif&fileextension=png
        /// </summary>
        protected void GetRefiners()
        {
            var refinerRaw = "";
            if (QueryString["refiner"] != null)
                refinerRaw = QueryString["refiner"];

            if (!String.IsNullOrEmpty(refinerRaw))
            {
                // Example: fileextension=png&app=42 yields one Refinement on fileextension with
                // value png and adds 42 to AppIdList.
                var refinersParts = refinerRaw.Split('&');
                var refiners = new List<Refinement>();

                foreach (var refinerPart in refinersParts)
                {
                    // Any part that mentions CustomDateRange is dropped entirely, both key and
                    // value.
                    if (!refinerPart.Contains("CustomDateRange")) // means that we need to ignore this refinement
                    {
                        if (!String.IsNullOrEmpty(refinerPart))
                        {
                            // The value is only the text between the first and second =, trimmed
                            // and URL-decoded; parts whose value is blank are skipped.
                            var keyVal = refinerPart.Split('=');
                            var key = keyVal[0].Trim();
                            var val = WebUtility.UrlDecode(keyVal[1].Trim());

                            // A key equal to app in any case adds to AppIdList; every other key
                            // becomes a refinement on a string property of that name.
                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                // Asking for App IDs
                                if (key.Equals("app", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    AppIdList.Add(val);
                                }
                                else
                                {
                                    refiners.Add(new Refinement(PropertyExpression.CreateStringProperty(key), val));
                                }
                            }
                        }
                    }
                }
                // Refiners is replaced only when the refiner parameter is non-empty; otherwise the
                // constructor's empty list remains.
                Refiners = refiners;
            }
        }

        protected void GetPagingInfo()
        {
            int num;

            // Blank or non-integer values keep the defaults of page 1 and size 20; parsed values
            // are not range-checked, so 0 or a negative number is stored as given.
            if (QueryString["pagenum"] != null && QueryString["pagenum"].Trim().Length > 0)
            {
                if (int.TryParse(QueryString["pagenum"], out num))
                    PageNum = num;
            }

            if (QueryString["pagesize"] != null && QueryString["pagesize"].Trim().Length > 0)
            {
                if (int.TryParse(QueryString["pagesize"], out num))
                    PageSize = num;
            }
        }

        protected void GetApps()
        {
            if (!string.IsNullOrWhiteSpace(QueryString["appid"]))
            {
                // The ids are separated by semicolons with empty entries dropped, so a;;b gives a
                // and b. The new list replaces AppIdList, including ids added by GetRefiners.
                var appIds = QueryString["appid"].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var appIdList = new List<string>();
                appIdList.AddRange(appIds);
                AppIdList = appIdList;
            }
        }

        protected void GetMisc()
        {
            if (QueryString["currentuser"] == null)
                return;

            bool currentUser;
            // TryParse accepts true or false in any case; any other value yields false.
            bool.TryParse(QueryString["currentuser"], out currentUser);
            CurrentUser = currentUser;
        }

        protected bool FunctionSupported()
        {
            return Function.Equals("query")
                || Function.Equals("suggest")
                || Function.Equals("notification");
        }
    }


}

/*
 * Shapes for people directory query filters. One is a flat filter list in which each entry names a
 * property, an operator and several values. The other is a rule tree in which a GroupRule combines
 * ExprRule leaves and nested GroupRules under its op string, to any depth.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class PeopleDirectoryQueryFilter
    {
        public string Property { get; set; }
        public List<string> Values { get; set; }
        public string Operator { get; set; }
    }

    public class GroupRule
    {
        public string op { get; set; }
        public List<ExprRule> rules { get; set; }
        public List<GroupRule> groups { get; set; }

    }

    public class ExprRule
    { 
        public string Property { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }

    public class PeopleDirectoryQueryFilters
    {
        public List<PeopleDirectoryQueryFilter> Filters { get; set; }
    }


    
}

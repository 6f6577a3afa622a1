/*
 * Attribute types for describing people fetchers: an abstract options attribute whose subclasses
 * return a list of option descriptors, and a name attribute. SPProfilePeopleFetcherOptions applies
 * only to classes and returns a new empty list on every call.
 */
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public abstract class PeopleFetcherOptions : Attribute
    {
        public abstract List<PeopleFetcherOption> GetOptions();
    }


    public class PeopleFetcherName : Attribute
    { 
        public string Name { get; set; }
    }

    public class PeopleFetcherOption
    {
        public string OptionId { get; set; }
        public string OptionName { get; set; }
        public string OptionType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SPProfilePeopleFetcherOptions : PeopleFetcherOptions
    {
        public override List<PeopleFetcherOption> GetOptions()
        {
            return new List<PeopleFetcherOption>();
        }
    }

}

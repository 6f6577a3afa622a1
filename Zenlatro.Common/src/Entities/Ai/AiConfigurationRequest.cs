/*
 * Carries configuration settings as a flat map of string keys to string values.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    public class AiConfigurationRequest
    {    
        public Dictionary<string, string> Configuration { get; set; }
    }    
}

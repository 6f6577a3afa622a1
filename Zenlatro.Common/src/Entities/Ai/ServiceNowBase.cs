/*
 * Plain data holder for connector ids; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    public class ServiceNowBase
    {
        public List<string> ConnectorIds { get; set; } = new List<string>();
    }
}

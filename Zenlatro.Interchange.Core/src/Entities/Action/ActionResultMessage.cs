/*
 * Serializable result entity carrying a name, messages keyed by result type, and an untyped
 * response payload. Both constructors create an empty Messages dictionary, so each
 * ActionResultType can map to at most one message.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Action
{
    [System.Serializable]
    public class ActionResultMessage : Entity<ActionResultMessage>
    {
        public ActionResultMessage() : base()
        {
            Messages = new Dictionary<ActionResultType, string>();
        }

        public ActionResultMessage(bool defaults)
        : base(defaults)
        {
            Messages = new Dictionary<ActionResultType, string>();
        }

        public string Name { get; set; }
        public Dictionary<ActionResultType, string> Messages { get; set; }
        public Object ResponseData { get; set; }
    }
}

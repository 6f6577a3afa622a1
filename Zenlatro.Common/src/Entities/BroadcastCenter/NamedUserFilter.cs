/*
 * Gives a user filter an Id so it can be stored and listed by name. Validate adds a required Id to
 * the base checks using the same prefix, and ToString returns the Id.
 */
using Zenlatro.Common.Entities.BroadcastCenter;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class NamedUserFilter : UserFilter, IValidatable
    {
        public NamedUserFilter()
        {
        }

        public NamedUserFilter(NamedUserFilter src) : base(src)
        {
            Id = src.Id;
        }

        public string Id { get; set; }

        public new ValidationResponse Validate(string prefix = "")
        {
            var response = base.Validate(prefix);
            response.CheckRequired(prefix + "Id", Id);
            return response;
        }

        public override string ToString()
        {
            return Id;
        }
    }
}

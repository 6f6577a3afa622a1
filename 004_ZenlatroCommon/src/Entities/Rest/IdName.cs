using System;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// An id with its display name.
    /// </summary>
    [Serializable]
    public class IdName : IIdName, IValidatable
    {
        public IdName() { }

        public IdName(IIdName idName)
        {
            if (idName != null)
            {
                Id = idName.Id;
                Name = idName.Name;
            }
        }

        public IdName(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(Id), Id);
            vr.CheckRequired(prefix + nameof(Name), Name);
            return vr;
        }

        public override string ToString() => Name ?? Id;
    }
}

/*
 * Extends IdName with an untyped Other value. Each constructor passes Id and Name handling to the
 * matching IdName constructor, and only the three-argument one sets Other.
 */
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.Rest
{
    public class IdNameOther : IdName
    {

        public IdNameOther() : base()
        {

        }

        public IdNameOther(IIdName idName) : base(idName)
        {

        }


        public IdNameOther(String id, String name) : base(id, name)
        {

        }

        public IdNameOther(String id, String name, Object other) : base(id, name)
        {
            Other = other;
        }
        public Object Other { get; set; }
    }
}

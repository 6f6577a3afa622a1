using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    /// <summary>
    /// A generic base for literal nodes that holds a Value of type T; each subclass shown supplies
    /// its own Accept.
    /// </summary>
    [Serializable]
    public abstract class ValueExpression<T> : Expression
    {
        protected ValueExpression()
        {
        }

        public T Value { get; set; }
    }
}

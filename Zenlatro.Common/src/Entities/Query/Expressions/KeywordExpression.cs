using System;
using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class KeywordExpression : Expression
    {
        /// <summary>
        /// A free-text search node. The phrase is wrapped in a StringValueExpression, Property
        /// stays null when only a phrase is given, and Mode defaults to ImplicitAnd. The Azure
        /// request builder creates it from query text and sets Mode from its ImplicitAnd flag.
        /// </summary>
        public KeywordExpression(string phrase, KeywordMode mode = KeywordMode.ImplicitAnd)
            : this(null, phrase, mode)
        {
        }

        public KeywordExpression(PropertyExpression property, string phrase, KeywordMode mode = KeywordMode.ImplicitAnd)
        {
            Phrase = new StringValueExpression(phrase);
            Property = property;
            Mode = mode;
        }

        public StringValueExpression Phrase { get; set; }

        public KeywordMode Mode { get; set; }

        public PropertyExpression Property { get; protected set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}

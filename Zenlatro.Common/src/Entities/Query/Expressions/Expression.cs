/*
 * Builds boolean query trees. The |, & and ! operators and the static And/Or folds wrap operands
 * in OrExpression, AndExpression or NotExpression nodes, and visitors walk the finished tree
 * through Accept, which each node type supplies.
 */
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class Expression
    {
        #region Inheritance operators
        /// <summary>
        /// Routes through the virtual Or so a subclass can change how it combines; left must be
        /// non-null.
        /// </summary>
        public static Expression operator |(Expression left, Expression right)
        {
            return left.Or(right);
        }

        public static Expression operator &(Expression left, Expression right) 
        {
            return left.And(right);
        }

        /// <summary>
        /// Always adds a node, so !!e nests two NotExpressions.
        /// </summary>
        public static Expression operator !(Expression expression)
        {
            return new NotExpression(expression);
        }
        #endregion

        #region predicates
        public virtual Expression Or(Expression right)
        {
            return new OrExpression(this, right);
        }

        public virtual Expression And(Expression right)
        {
            return new AndExpression(this, right);
        }
        #endregion

        /// <summary>
        /// Each node type overrides this to call the visitor's overload for its own type; a bare
        /// Expression has none.
        /// </summary>
        public virtual void Accept(ExpressionVisitor visitor)
        {
            throw new NotSupportedException("'Expression' is not supported.");
        }

        /// <summary>
        /// Folds left to right, skipping nulls: [a, null, b] gives Or(a, b), one term returns
        /// unwrapped, and an empty sequence returns null.
        /// </summary>
        public static Expression Or(IEnumerable<Expression> terms)
        {
            Expression retval = null;
            foreach (var term in terms)
            {
                if (retval == null)
                {
                    retval = term;
                }
                else if (term != null)
                {
                    retval = new OrExpression(retval, term);
                }
            }

            return retval;
        }

        /// <summary>
        /// Same fold with AndExpression nodes; [null, a] yields a alone.
        /// </summary>
        public static Expression And(IEnumerable<Expression> terms)
        {
            Expression retval = null;
            foreach (var term in terms)
            {
                if (retval == null)
                {
                    retval = term;
                }
                else if (term != null)
                {
                    retval = new AndExpression(retval, term);
                }
            }

            return retval;
        }
    }
}

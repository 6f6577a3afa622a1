/*
 * Turns generic query criteria into a SQL-style document-database request: a select list, a "from"
 * alias, an optional "where" clause, and the paging settings. The builder gathers the filter tree,
 * free text and return properties through its Add methods. Build joins the free text and the
 * filter into one expression and has the transform visitor rebuild that tree node by node. It then
 * serialises the rebuilt tree against the container alias and wraps the result in the select
 * clause. All state lives in the builder and its single request object, so each Build call fills
 * in and returns that same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.NoSql
{
    [Serializable]
    public class DocumentDbQueryRequestBuilder : IQueryRequestBuilder<DocumentDbQueryRequest>
    {
        #region Member Variables
        /// <summary>
        /// Prefixes every selected property and is the "from" name, so "c" gives "select c.Name
        /// from c".
        /// </summary>
        private readonly string _containerAlias;
        /// <summary>
        /// Created once and returned by every Build call, so a second Build overwrites the first
        /// one's QueryText and ReturnProperties on the same object.
        /// </summary>
        private readonly DocumentDbQueryRequest _queryRequest;
        /// <summary>
        /// A set, so adding a property that compares equal to one already present adds no second
        /// column to the select list.
        /// </summary>
        private readonly HashSet<PropertyExpression> _returnProperties;
        /// <summary>
        /// Holds only the last expression passed to AddExpression; a later call replaces it instead
        /// of combining with it.
        /// </summary>
        private Expression _expressionTree;
        private string _queryText;
        #endregion

        #region Constructor
        /// <summary>
        /// Needs a non-null criteria, and non-null SelectFields, because AddReturnProperties throws
        /// ArgumentNullException on null. The request must be created before ImplicitAnd is set,
        /// since that property writes straight through to it.
        /// </summary>
        public DocumentDbQueryRequestBuilder(GenericPropertyQueryCriteria criteria, string containerAlias = "c")
        {
            //Instantiate the request
            _queryRequest = new DocumentDbQueryRequest();

            //Instantiate the collection of properties
            _returnProperties = new HashSet<PropertyExpression>();

            //Save the table alias
            _containerAlias = containerAlias;

            //Determine how multiple tokens should be handled (e.g.: the phrase is applied against each token as implicit OR)
            ImplicitAnd = criteria.ImplicitAnd;

            //Process the QueryCriteria
            AddExpression(criteria.Filter);
            // The sort order is passed on here, but AddOrderData stores nothing, so the request
            // holds no ordering.
            AddOrderData(criteria.OrderBy);
            AddPaging(criteria.Paging);
            AddReturnProperties(criteria.SelectFields);
        }
        #endregion

        #region IQueryRequestBuilder Members

        /// <summary>
        /// Has no field of its own: it reads and writes the request's flag, so the value is stored
        /// on the object Build returns.
        /// </summary>
        public bool ImplicitAnd
        {
            get { return _queryRequest.ImplicitAnd; }
            set { _queryRequest.ImplicitAnd = value; }
        }

        /// <summary>
        /// The returned expression is the combined tree before transformation, which lets the
        /// caller see the criteria that produced the text. It is null when there is neither query
        /// text nor a filter.
        /// </summary>
        public DocumentDbQueryRequest Build(out Expression expression)
        {
            //Combine the query text into the expression tree if supplied
            Expression copy = null;
            // Whitespace-only text counts as none, so no keyword node is made for it.
            if (!string.IsNullOrWhiteSpace(_queryText))
                copy = new KeywordExpression(_queryText, ImplicitAnd ? Enums.KeywordMode.ImplicitAnd : Enums.KeywordMode.ImplicitOr);

            if (_expressionTree != null)
            {
                // With both parts present the keyword stays on the left: text "foo" and filter F
                // give Keyword("foo") AND F.
                if (copy == null)
                    copy = _expressionTree;
                else
                    copy &= _expressionTree;
            }

            //Convert the query expression to SQL language
            string queryText = null;
            if (copy != null)
            {
                // The transformer builds a fresh copy of the tree, and the serializer walks that
                // copy rather than the caller's nodes.
                var transformer = new DocumentDbQueryTransformVisitor();
                var serializer = new DocumentDbQueryExpressionVisitor(_containerAlias);
                transformer.Transform(copy);
                transformer.Tree.Accept(serializer);
                queryText = serializer.ToString();
            }

            //Fix up the wildcard if the keyword text was escaped
            if (queryText != null)
                queryText = queryText.Replace("'*'", "*");

            //Save the Query
            _queryRequest.QueryText = queryText ?? "";

            //Start building the data command string
            var propertyCriteriaSql = $"select {string.Join(",", _returnProperties.Select(p => _containerAlias + "." + p.Name))} from {_containerAlias} ";
            // The where clause is added only when the serialised filter is non-empty. With no
            // filter, text and properties {Id}, the result is just "select c.Id from c ".
            _queryRequest.QueryText = !string.IsNullOrEmpty(_queryRequest.QueryText) ? " " + propertyCriteriaSql + " where " + _queryRequest.QueryText : propertyCriteriaSql;

            //Save the Select columns
            _queryRequest.ReturnProperties = _returnProperties.Select(p => p.Name).ToArray();

            //Return the query expression and request
            expression = copy;
            return _queryRequest;
        }

        /// <summary>
        /// Replaces any earlier text. It is read only in Build, so the order of calls before Build
        /// does not matter.
        /// </summary>
        public IQueryRequestBuilder<DocumentDbQueryRequest> AddQueryText(string queryText)
        {
            _queryText = queryText;
            return this;
        }

        public IQueryRequestBuilder<DocumentDbQueryRequest> AddExpression(Expression expression)
        {
            _expressionTree = expression;
            return this;
        }

        public IQueryRequestBuilder<DocumentDbQueryRequest> AddScope(List<ScopeExpression> scopes)
        {
            return this;
        }

        public IQueryRequestBuilder<DocumentDbQueryRequest> AddReturnProperties(HashSet<PropertyExpression> properties)
        {
            if (properties == null)
                throw new ArgumentNullException(nameof(properties));

            // Adds to the existing set instead of replacing it, so properties from the
            // constructor's SelectFields stay selected.
            foreach (var property in properties)
                _returnProperties.Add(property);

            return this;
        }

        public IQueryRequestBuilder<DocumentDbQueryRequest> AddOrderData(List<SortOrder> orderData)
        {
            return this;
        }

        public IQueryRequestBuilder<DocumentDbQueryRequest> AddPaging(Paging paging)
        {
            // Stored on the request as given; Build does not turn it into SQL.
            _queryRequest.Paging = paging;
            return this;
        }

        public IQueryRequestBuilder<DocumentDbQueryRequest> AddRefinementCriteria(Kql.RefinementCriteria refinementCriteria)
        {
            //No refiners for this class
            return this;
        }

        #endregion
    }

    /// <summary>
    /// Rebuilds an expression tree node by node, leaving the latest result in Tree. Each composite
    /// overload visits a child and reads Tree right away, before visiting the next child. Reading
    /// it later would lose the left result, because the right child's visit overwrites Tree.
    /// </summary>
    internal class DocumentDbQueryTransformVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Holds only the last node built. It is valid once the call to Transform on the root has
        /// returned.
        /// </summary>
        internal Expression Tree { get; set; }

        public void Transform(Expression expression)
        {
            Visit(expression);
        }

        public override void Visit(Expression expression)
        {
            // Depends on Accept calling back the overload for the node's concrete type, which is
            // how a node typed only as Expression reaches the matching Visit.
            expression.Accept(this);
        }

        public override void Visit(AndExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;
            expression.Right.Accept(this);
            Expression right = Tree;
            Tree = new AndExpression(left, right);
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;
            expression.Right.Accept(this);
            Expression right = Tree;
            Tree = new OrExpression(left, right);
        }

        public override void Visit(PropertyExpression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            // Leaf nodes are copied with only their name or value, so any other state on the
            // original leaf is not carried over.
            Tree = new NumericPropertyExpression(expression.Name);
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            Tree = new BooleanPropertyExpression(expression.Name);
        }

        public override void Visit(DatePropertyExpression expression)
        {
            Tree = new DatePropertyExpression(expression.Name);
        }

        public override void Visit(StringPropertyExpression expression)
        {
            Tree = new StringPropertyExpression(expression.Name);
        }

        public override void Visit(NumericValueExpression expression)
        {
            Tree = new NumericValueExpression(expression.Value);
        }

        public override void Visit(StringValueExpression expression)
        {
            Tree = new StringValueExpression(expression.Value);
        }

        public override void Visit(BooleanValueExpression expression)
        {
            Tree = new BooleanValueExpression(expression.Value);
        }

        public override void Visit(DateValueExpression expression)
        {
            Tree = new DateValueExpression(expression.Value);
        }

        public override void Visit(EqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;
            expression.Right.Accept(this);
            Expression right = Tree;
            Tree = new EqualExpression(left, right);
        }

        public override void Visit(NotEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;
            expression.Right.Accept(this);
            Expression right = Tree;
            Tree = new NotEqualExpression(left, right);
        }

        public override void Visit(LessThanExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;
            expression.Right.Accept(this);
            Expression right = Tree;
            Tree = new LessThanExpression(left, right);
        }

        public override void Visit(GreaterThanExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;
            expression.Right.Accept(this);
            Expression right = Tree;
            Tree = new GreaterThanExpression(left, right);
        }

        public override void Visit(NotExpression expression)
        {
            expression.Expression.Accept(this);
            Expression expr = Tree;
            Tree = new NotExpression(expr);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;
            expression.Right.Accept(this);
            Expression right = Tree;
            Tree = new GreaterThanOrEqualExpression(left, right);
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;
            expression.Right.Accept(this);
            Expression right = Tree;
            Tree = new LessThanOrEqualExpression(left, right);
        }

        public override void Visit(IsNullExpression expression)
        {
            expression.Property.Accept(this);
            // If the child does not rebuild as a property, the "as" cast gives null and the new
            // node wraps null.
            var property = Tree as PropertyExpression;
            Tree = new IsNullExpression(property);
        }

        public override void Visit(IsNotNullExpression expression)
        {
            expression.Property.Accept(this);
            var property = Tree as PropertyExpression;
            Tree = new IsNotNullExpression(property);
        }

        public override void Visit(KeywordExpression expression)
        {
            // Stays null when the keyword has no property, and the rebuilt node then has no
            // property either.
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            // The phrase must rebuild as a StringValueExpression; any other node type throws
            // InvalidCastException here.
            var phrase = (StringValueExpression)Tree;

            // The mode is carried over unchanged, so the implicit AND/OR choice made in Build
            // reaches the serializer.
            Tree = new KeywordExpression(property, phrase.Value, expression.Mode);
        }

        public override void Visit(ContainsExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            // This cast is looser than the keyword case: any string-valued node is accepted as the
            // phrase.
            var phrase = (ValueExpression<string>)Tree;
            Tree = new ContainsExpression(property, phrase);
        }

        public override void Visit(BeginsWithExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            var phrase = (ValueExpression<string>)Tree;
            Tree = new BeginsWithExpression(property, phrase);
        }

        public override void Visit(InExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            // The "in" phrase has to be a string-valued node, so a list value must come through as
            // a node that counts as a string-valued one.
            var phrase = (ValueExpression<string>)Tree;
            Tree = new InExpression(property, phrase);
        }

        public override void Visit(EnumerableStringValueExpression expression)
        {
            Tree = new EnumerableStringValueExpression(expression.Value);
        }
    }

    /// <summary>
    /// The output of Build: the finished query text, the bare property names in set order, the
    /// keyword mode flag and the paging settings passed through unchanged.
    /// </summary>
    [Serializable]
    public class DocumentDbQueryRequest
    {
        #region Properties

        public string QueryText { get; set; }
        public string[] ReturnProperties { get; set; }
        public bool ImplicitAnd { get; set; }
        public Paging Paging { get; set; }

        #endregion
    }

}

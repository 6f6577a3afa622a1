/*
 * Defines the node types of a query expression tree and the visitor base class that walks it. The
 * single-value property nodes (boolean, date, double) build comparison nodes through methods and
 * overloaded operators, so `GenericListProperty.Created > someDate` returns a
 * GreaterThanExpression rather than a bool. Comparison and logical nodes keep their operands in
 * Left and Right, while Contains and BeginsWith nodes keep a Property and a Phrase. Each Accept
 * here calls visitor.Visit(this), and the compiler picks the Visit overload from the node's static
 * type, which gives double dispatch into ExpressionVisitor; its typed overloads throw
 * NotSupportedException until a subclass overrides them. Two static classes hand out property
 * nodes in the Generic category, and one of them caches the common ones.
 */
using System;
using System.Xml.Serialization;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    /// <summary>
    /// Carries a string value, so ValidateComparisonExpression accepts it through its
    /// ValueExpression&lt;string&gt; check. Visitors reach it only through their
    /// Visit(EnumerableNumericValueExpression) overload, which throws NotSupportedException unless
    /// overridden.
    /// </summary>
    [Serializable]
    public class EnumerableNumericValueExpression : ValueExpression<string>
    {
        public EnumerableNumericValueExpression(string value)
        {
            this.Value = value;
        }
        /// <summary>
        /// Binds at compile time to Visit(EnumerableNumericValueExpression) because `this` has that
        /// static type. SqlQueryTransformVisitor does not override that overload, so visiting this
        /// node there throws from the base class.
        /// </summary>
        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Node pairing an optional Property with a Phrase. Unlike the comparison nodes, none of its
    /// constructors validate, so any property/phrase pair, including a null property, is stored as
    /// given.
    /// </summary>
    [Serializable]
    public class BeginsWithExpression : Expression
    {
        public BeginsWithExpression(StringPropertyExpression property, StringPropertyExpression phrase)
        {
            this.Property = property;
            this.Phrase = phrase;
        }

        public BeginsWithExpression(StringPropertyExpression property, string phrase)
        {
            this.Phrase = new StringValueExpression(phrase);
            this.Property = property;
        }

        /// <summary>
        /// The cast makes the call bind to the (StringPropertyExpression, string) constructor,
        /// which wraps the phrase in a StringValueExpression. Property stays null, and the SQL
        /// transform then rebuilds only the phrase.
        /// </summary>
        public BeginsWithExpression(string phrase)
            : this((StringPropertyExpression)null, phrase)
        {
        }

        /// <summary>
        /// General form for operands that are already nodes. SqlQueryTransformVisitor uses it when
        /// it rebuilds this node from a PropertyExpression and a ValueExpression&lt;string&gt;.
        /// </summary>
        public BeginsWithExpression(PropertyExpression property, Expression value)
        {
            this.Property = property;
            this.Phrase = value;
        }

        public BeginsWithExpression(StringMultiValuePropertyExpression property, string value)
        {
            this.Property = property;
            this.Phrase = new StringValueExpression(value);
        }

        public BeginsWithExpression(NumericMultiValuePropertyExpression property, long value)
        {
            this.Property = property;
            this.Phrase = new NumericValueExpression(value);
        }

        /// <summary>
        /// Uses the single-argument DateValueExpression constructor, so the phrase's
        /// IncludeTimeValue is false whatever the property is set to.
        /// </summary>
        public BeginsWithExpression(DateMultiValuePropertyExpression property, DateTime value)
        {
            this.Property = property;
            this.Phrase = new DateValueExpression(value);
        }

        /// <summary>
        /// Protected setters, so after construction only subclasses can replace Phrase or Property.
        /// </summary>
        public Expression Phrase { get; protected set; }

        public PropertyExpression Property { get; protected set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Logical conjunction of two expressions. Unlike EqualExpression's general constructor, it
    /// runs no operand checks, so null or any node type is stored as given.
    /// </summary>
    [Serializable]
    public class AndExpression : BinaryExpression
    {
        public AndExpression(Expression left, Expression right)
        {
            this.Left = left;
            this.Right = right;
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// XmlInclude registers NumericPropertyExpression with XmlSerializer, so a Left or Right of
    /// that runtime type, declared only as Expression, can be written and read back.
    /// </summary>
    [Serializable, XmlInclude(typeof(NumericPropertyExpression))]
    public abstract class BinaryExpression : Expression
    {
        /// <summary>
        /// Public setters, unlike Phrase and Property on the Contains and BeginsWith nodes.
        /// Operands can therefore be swapped after construction without running validation again.
        /// </summary>
        public Expression Left { get; set; }
        public Expression Right { get; set; }

        /// <summary>
        /// Guards the general comparison constructors. Left must be a PropertyExpression, and Right
        /// a ValueExpression of long, bool, double, string or DateTime. The checks compare the
        /// exact generic argument, so a ValueExpression&lt;int&gt; is rejected, while
        /// EnumerableStringValueExpression passes as a ValueExpression&lt;string&gt;. A null on
        /// either side fails its `is` test and throws ArgumentException.
        /// </summary>
        protected void ValidateComparisonExpression(Expression left, Expression right)
        {
            if (!(left is PropertyExpression))
                throw new ArgumentException("Invalid PropertyExpression", "left");

            if (!(right is ValueExpression<Int64>)
                && !(right is ValueExpression<Boolean>)
                && !(right is ValueExpression<Double>)
                && !(right is ValueExpression<String>)
                && !(right is ValueExpression<DateTime>))
                throw new ArgumentException("Invalid ValueExpression<T> where T is a primitive type", "right");
        }

        /// <summary>
        /// Protected, so only derived node types can be created, and they assign Left and Right
        /// themselves.
        /// </summary>
        protected BinaryExpression() { }
    }

    /// <summary>
    /// Represents a simple boolean expression usually against a property for a given criteria
    /// </summary>
    [Serializable]
    public class BooleanPropertyExpression : PropertyExpression
    {
        /// <summary>
        /// Goes through the typed EqualExpression constructor, which wraps the bool in a
        /// BooleanValueExpression without calling ValidateComparisonExpression.
        /// </summary>
        public Expression EqualTo(bool value)
        {
            return new EqualExpression(this, value);
        }

        public Expression NotEqualTo(bool value)
        {
            return new NotEqualExpression(this, value);
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public BooleanPropertyExpression(string name)
            : base(name)
        {
            this.ValueType = Enums.PropertyType.Boolean;
        }
        /// <summary>
        /// Also sets Category, which the public constructor leaves alone. The resolver goes to the
        /// base constructor rather than being applied here, unlike
        /// DateMultiValuePropertyExpression.
        /// </summary>
        internal BooleanPropertyExpression(string name, Enums.PropertyCategory category, Interfaces.IPropertyNameResolver resolver)
            : base(name, resolver)
        {
            this.ValueType = Enums.PropertyType.Boolean;
            this.Category = category;
        }

        /// <summary>
        /// These operators build query nodes instead of comparing: `prop == true` yields an
        /// EqualExpression, and `prop != false` yields a NotEqualExpression.
        /// </summary>
        public static Expression operator ==(BooleanPropertyExpression property, bool value)
        {
            return property.EqualTo(value);
        }

        public static Expression operator !=(BooleanPropertyExpression property, bool value)
        {
            return property.NotEqualTo(value);
        }

        /// <summary>
        /// Equality uses the name alone, lowercased with the current culture, and any
        /// PropertyExpression qualifies. For example, a BooleanPropertyExpression named "Active"
        /// returns true against a StringPropertyExpression named "ACTIVE". A null Name on either
        /// side throws NullReferenceException.
        /// </summary>
        public override bool Equals(object obj)
        {
            var prop = obj as PropertyExpression;
            return prop != null && this.Name.ToLower() == prop.Name.ToLower();
        }

        /// <summary>
        /// Lowercases the name the same way Equals does, so properties that compare equal produce
        /// the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Name.ToLower().GetHashCode();
        }
    }

    /// <summary>
    /// Represents a boolean value
    /// </summary>
    [Serializable]
    public class BooleanValueExpression : ValueExpression<bool>
    {
        public BooleanValueExpression(bool value)
        {
            this.Value = value;
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Holds an optional Property and a Phrase, built and stored the same way as
    /// BeginsWithExpression, with no validation.
    /// </summary>
    [Serializable]
    public class ContainsExpression : Expression
    {
        /// <summary>
        /// Typed to StringValueExpression, so the phrase must already be a value node; the next
        /// overload wraps a raw string instead.
        /// </summary>
        public ContainsExpression(StringPropertyExpression property, StringValueExpression phrase)
        {
            this.Property = property;
            this.Phrase = phrase;
        }
        public ContainsExpression(StringPropertyExpression property, string phrase)
        {
            this.Phrase = new StringValueExpression(phrase);
            this.Property = property;
        }

        /// <summary>
        /// Null property through the cast, as in BeginsWithExpression(string). The SQL transform
        /// then skips the property and rebuilds only the phrase.
        /// </summary>
        public ContainsExpression(string phrase) : this((StringPropertyExpression)null, phrase)
        {
        }

        /// <summary>
        /// The SQL transform binds to this constructor when it rebuilds a Contains node, because
        /// its rebuilt property is typed PropertyExpression.
        /// </summary>
        public ContainsExpression(PropertyExpression property, Expression value)
        {
            this.Property = property;
            this.Phrase = value;
        }

        public ContainsExpression(StringMultiValuePropertyExpression property, string value)
        {
            this.Property = property;
            this.Phrase = new StringValueExpression(value);
        }

        public ContainsExpression(NumericMultiValuePropertyExpression property, long value)
        {
            this.Property = property;
            this.Phrase = new NumericValueExpression(value);
        }

        public ContainsExpression(DateMultiValuePropertyExpression property, DateTime value)
        {
            this.Property = property;
            this.Phrase = new DateValueExpression(value);
        }

        public Expression Phrase { get; protected set; }

        public PropertyExpression Property { get; protected set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
    /// <summary>
    /// Represents a multi-valued Date property (see usage in Office 365 for DateManagedProperty)
    /// </summary>
    [Serializable]
    public class DateMultiValuePropertyExpression : PropertyExpression
    {

        /// <summary>
        /// Base keeps the name as passed. The public constructor also uses that name unchanged for
        /// Name and sets Category to None.
        /// </summary>
        public DateMultiValuePropertyExpression(string name) : base(name)
        {
            this.Base = name;
            this.ValueType = Enums.PropertyType.DateTime;
            this.Category = Enums.PropertyCategory.None;
        }
        /// <summary>
        /// Resolves the name first: resolver.Resolve(name, category, DateTime) becomes the base
        /// Name, while Base keeps the caller's name, so the two can differ. A null resolver throws
        /// NullReferenceException while the base call's argument is evaluated, before any property
        /// is set.
        /// </summary>
        internal DateMultiValuePropertyExpression(string name, Enums.PropertyCategory category, Interfaces.IPropertyNameResolver resolver) : base(resolver.Resolve(name, category, Enums.PropertyType.DateTime))
        {
            this.Base = name;
            this.ValueType = Enums.PropertyType.DateTime;
            this.Category = category;
        }

        /// <summary>
        /// Binds to ContainsExpression(DateMultiValuePropertyExpression, DateTime), which wraps the
        /// date in a DateValueExpression with IncludeTimeValue false.
        /// </summary>
        public Expression Contains(DateTime value)
        {
            return new ContainsExpression(this, value);
        }

        public Expression In(DateTime value)
        {
            return new InExpression(this, value);
        }

        /// <summary>
        /// This type rejects IsNotNull with NotSupportedException, while IsNull below returns an
        /// IsNullExpression.
        /// </summary>
        public override Expression IsNotNull()
        {
            throw new NotSupportedException();
        }

        public Expression IsNull()
        {
            return new IsNullExpression(this);
        }

        /// <summary>
        /// ExpressionVisitor has no overload for this type, so visitor.Visit(this) binds to
        /// Visit(PropertyExpression), the most specific one this type converts to. In the base
        /// visitor that overload throws NotSupportedException with the 'PropertyExpression'
        /// message.
        /// </summary>
        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Represents a simple DateTime expression usually against a property for a given criteria
    /// </summary>
    [Serializable]
    public class DatePropertyExpression : PropertyExpression
    {

        public DatePropertyExpression(string name)
            : base(name)
        {
            this.ValueType = Enums.PropertyType.DateTime;
        }
        internal DatePropertyExpression(string name, Enums.PropertyCategory category, Interfaces.IPropertyNameResolver resolver)
            : base(name, resolver)
        {
            this.ValueType = Enums.PropertyType.DateTime;
            this.Category = category;
        }

        /// <summary>
        /// Read when EqualTo or == builds an EqualExpression, which copies the flag into its
        /// DateValueExpression. Setting it later does not change nodes already built. Defaults to
        /// false.
        /// </summary>
        public bool IncludeTimeValue { get; set; }

        public Expression EqualTo(DateTime value)
        {
            return new EqualExpression(this, value);
        }

        public Expression NotEqualTo(DateTime value)
        {
            return new NotEqualExpression(this, value);
        }

        public Expression GreaterThan(DateTime value)
        {
            return new GreaterThanExpression(this, value);
        }

        public Expression GreaterThanOrEqualTo(DateTime value)
        {
            return new GreaterThanOrEqualExpression(this, value);
        }

        public Expression LessThan(DateTime value)
        {
            return new LessThanExpression(this, value);
        }

        public Expression LessThanOrEqualTo(DateTime value)
        {
            return new LessThanOrEqualExpression(this, value);
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// `GenericListProperty.Created &gt;= someDate` calls GreaterThanOrEqualTo and returns a
        /// GreaterThanOrEqualExpression. C# requires these operators in pairs, so ==/!=, &lt;/&gt;
        /// and &lt;=/&gt;= are declared together.
        /// </summary>
        public static Expression operator ==(DatePropertyExpression property, DateTime value)
        {
            return property.EqualTo(value);
        }

        public static Expression operator !=(DatePropertyExpression property, DateTime value)
        {
            return property.NotEqualTo(value);
        }

        public static Expression operator <(DatePropertyExpression property, DateTime value)
        {
            return property.LessThan(value);
        }

        public static Expression operator >(DatePropertyExpression property, DateTime value)
        {
            return property.GreaterThan(value);
        }

        public static Expression operator <=(DatePropertyExpression property, DateTime value)
        {
            return property.LessThanOrEqualTo(value);
        }

        public static Expression operator >=(DatePropertyExpression property, DateTime value)
        {
            return property.GreaterThanOrEqualTo(value);
        }

        /// <summary>
        /// Same case-insensitive, name-only rule as BooleanPropertyExpression.Equals. A date
        /// property and a boolean property whose names differ only in case compare equal from this
        /// side.
        /// </summary>
        public override bool Equals(object obj)
        {
            var prop = obj as PropertyExpression;
            return prop != null && this.Name.ToLower() == prop.Name.ToLower();
        }

        public override int GetHashCode()
        {
            return this.Name.ToLower().GetHashCode();
        }
    }

    /// <summary>
    /// Represents a DateTime value
    /// </summary>
    [Serializable]
    public class DateValueExpression : ValueExpression<DateTime>
    {
        /// <summary>
        /// Leaves IncludeTimeValue false. The two-argument form is the one EqualExpression uses to
        /// carry the property's setting.
        /// </summary>
        public DateValueExpression(DateTime value)
        {
            this.Value = value;
        }
        public DateValueExpression(DateTime value, bool includeTime)
        {
            this.Value = value;
            this.IncludeTimeValue = includeTime;
        }

        public bool IncludeTimeValue { get; set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Has its own Visit overload, separate from Visit(ScopeExpression). Accept binds to
    /// Visit(DefaultScopeExpression), so a visitor that overrides only the ScopeExpression overload
    /// still throws NotSupportedException for this type.
    /// </summary>
    public sealed class DefaultScopeExpression : ScopeExpression
    {

        public DefaultScopeExpression() : base("")
        {
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Represents a simple floating point number expression usually against a property for a given criteria
    /// </summary>
    [Serializable]
    public class DoublePropertyExpression : PropertyExpression
    {

        public DoublePropertyExpression(string name)
            : base(name)
        {
            this.ValueType = Enums.PropertyType.Double;
        }
        internal DoublePropertyExpression(string name, Enums.PropertyCategory category, Interfaces.IPropertyNameResolver resolver)
            : base(name, resolver)
        {
            this.ValueType = Enums.PropertyType.Double;
            this.Category = category;
        }

        public Expression EqualTo(double value)
        {
            return new EqualExpression(this, value);
        }

        public Expression NotEqualTo(double value)
        {
            return new NotEqualExpression(this, value);
        }

        public Expression GreaterThan(double value)
        {
            return new GreaterThanExpression(this, value);
        }

        public Expression GreaterThanOrEqualTo(double value)
        {
            return new GreaterThanOrEqualExpression(this, value);
        }

        public Expression LessThan(double value)
        {
            return new LessThanExpression(this, value);
        }

        public Expression LessThanOrEqualTo(double value)
        {
            return new LessThanOrEqualExpression(this, value);
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// `prop &gt; 0.5` calls GreaterThan and returns a GreaterThanExpression. An integer
        /// literal also works here, through C#'s implicit conversion to double.
        /// </summary>
        public static Expression operator ==(DoublePropertyExpression property, double value)
        {
            return property.EqualTo(value);
        }

        public static Expression operator !=(DoublePropertyExpression property, double value)
        {
            return property.NotEqualTo(value);
        }

        public static Expression operator <(DoublePropertyExpression property, double value)
        {
            return property.LessThan(value);
        }

        public static Expression operator >(DoublePropertyExpression property, double value)
        {
            return property.GreaterThan(value);
        }

        public static Expression operator <=(DoublePropertyExpression property, double value)
        {
            return property.LessThanOrEqualTo(value);
        }

        public static Expression operator >=(DoublePropertyExpression property, double value)
        {
            return property.GreaterThanOrEqualTo(value);
        }

        public override bool Equals(object obj)
        {
            var prop = obj as PropertyExpression;
            return prop != null && this.Name.ToLower() == prop.Name.ToLower();
        }

        public override int GetHashCode()
        {
            return this.Name.ToLower().GetHashCode();
        }
    }
    /// <summary>
    /// Represents a floating point number value
    /// </summary>
    [Serializable]
    public class DoubleValueExpression : ValueExpression<Double>
    {
        public DoubleValueExpression(double value)
        {
            this.Value = value;
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Stores a single string. As a ValueExpression&lt;string&gt; it passes
    /// ValidateComparisonExpression and the SQL transform's casts. The transform has no Visit
    /// override for it, so visiting it there throws NotSupportedException.
    /// </summary>
    [Serializable]
    public class EnumerableStringValueExpression : ValueExpression<string>
    {
        public EnumerableStringValueExpression(string value)
        {
            this.Value = value;
        }
        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Represents a simple equal expression against a property for a given criteria
    /// </summary>
    [Serializable]
    public class EqualExpression : BinaryExpression
    {
        /// <summary>
        /// Validates before assigning, so an invalid pair throws ArgumentException and no node is
        /// made. For example, a DatePropertyExpression left with a DateValueExpression right passes
        /// as ValueExpression&lt;DateTime&gt;, while two property nodes fail the right-hand check.
        /// </summary>
        public EqualExpression(Expression left, Expression right)
        {
            this.ValidateComparisonExpression(left, right);
            this.Left = left;
            this.Right = right;
        }

        /// <summary>
        /// The typed overloads skip validation, because their parameter types already put a
        /// property on the left and wrap the raw value in its value node.
        /// </summary>
        public EqualExpression(StringPropertyExpression property, string value)
        {
            this.Left = property;
            this.Right = new StringValueExpression(value);
        }

        public EqualExpression(NumericPropertyExpression property, long value)
        {
            this.Left = property;
            this.Right = new NumericValueExpression(value);
        }

        public EqualExpression(BooleanPropertyExpression property, bool value)
        {
            this.Left = property;
            this.Right = new BooleanValueExpression(value);
        }

        /// <summary>
        /// Copies the property's IncludeTimeValue into the value node, so the flag travels with the
        /// comparison. A null property throws NullReferenceException here, while the other typed
        /// overloads store null.
        /// </summary>
        public EqualExpression(DatePropertyExpression property, DateTime value)
        {
            this.Left = property;
            this.Right = new DateValueExpression(value, property.IncludeTimeValue);
        }

        public EqualExpression(DoublePropertyExpression property, Double value)
        {
            this.Left = property;
            this.Right = new DoubleValueExpression(value);
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Represents an expression visitor used during traversal-based convertion of an expression 
    /// tree generated and can be used to trnasform an expression to a different domain.
    /// </summary>
    [Serializable]
    public abstract class ExpressionVisitor
    {
        /// <summary>
        /// Visitor base class. Visit(Expression) is the abstract entry point, and every typed
        /// overload throws NotSupportedException until overridden, so a subclass declares what it
        /// supports by overriding. Overloads are chosen at compile time inside each Accept. A node
        /// type without its own overload here therefore binds to the overload for its nearest base
        /// type, and if it binds to Visit(Expression), a visitor whose Visit(Expression) calls
        /// Accept, as SqlQueryTransformVisitor does, recurses until the stack overflows.
        /// </summary>
        public abstract void Visit(Expression expression);

        public virtual void Visit(AndExpression expression)
        {
            throw new NotSupportedException("'AndExpression' is not supported.");
        }
        public virtual void Visit(OrExpression expression)
        {
            throw new NotSupportedException("'OrExpression' is not supported.");
        }
        /// <summary>
        /// Reached directly for PropertyExpression-typed arguments, and also by property types that
        /// have no overload of their own, such as DateMultiValuePropertyExpression.
        /// </summary>
        public virtual void Visit(PropertyExpression expression)
        {
            throw new NotSupportedException("'PropertyExpression' is not supported.");
        }
        public virtual void Visit(StringPropertyExpression expression)
        {
            throw new NotSupportedException("'StringPropertyExpression' is not supported.");
        }
        public virtual void Visit(NumericPropertyExpression expression)
        {
            throw new NotSupportedException("'IntegerPropertyExpression' is not supported.");
        }
        public virtual void Visit(BooleanPropertyExpression expression)
        {
            throw new NotSupportedException("'BooleanPropertyExpression' is not supported.");
        }
        public virtual void Visit(DatePropertyExpression expression)
        {
            throw new NotSupportedException("'DatePropertyExpression' is not supported.");
        }
        public virtual void Visit(DoublePropertyExpression expression)
        {
            throw new NotSupportedException("'DoublePropertyExpression' is not supported.");
        }
        public virtual void Visit(StringValueExpression expression)
        {
            throw new NotSupportedException("'StringValueExpression' is not supported.");
        }
        public virtual void Visit(NumericValueExpression expression)
        {
            throw new NotSupportedException("'DecimalValueExpression' is not supported.");
        }
        public virtual void Visit(BooleanValueExpression expression)
        {
            throw new NotSupportedException("'BooleanValueExpression' is not supported.");
        }
        public virtual void Visit(DateValueExpression expression)
        {
            throw new NotSupportedException("'DateValueExpression' is not supported.");
        }
        public virtual void Visit(DoubleValueExpression expression)
        {
            throw new NotSupportedException("'DoubleValueExpression' is not supported.");
        }
        public virtual void Visit(EqualExpression expression)
        {
            throw new NotSupportedException("'EqualsExpression' is not supported.");
        }
        public virtual void Visit(NotEqualExpression expression)
        {
            throw new NotSupportedException("'NotEqualsExpression' is not supported.");
        }
        public virtual void Visit(LessThanExpression expression)
        {
            throw new NotSupportedException("'LessThanExpression' is not supported.");
        }
        public virtual void Visit(GreaterThanExpression expression)
        {
            throw new NotSupportedException("'GreaterThanExpression' is not supported.");
        }
        public virtual void Visit(NotExpression expression)
        {
            throw new NotSupportedException("'NotExpression' is not supported.");
        }
        public virtual void Visit(GreaterThanOrEqualExpression expression)
        {
            throw new NotSupportedException("'GreaterThanOrEqualsExpression' is not supported.");
        }
        public virtual void Visit(LessThanOrEqualExpression expression)
        {
            throw new NotSupportedException("'LessThanOrEqualsExpression' is not supported.");
        }
        public virtual void Visit(IsNullExpression expression)
        {
            throw new NotSupportedException("'IsNullExpression' is not supported.");
        }
        public virtual void Visit(IsNotNullExpression expression)
        {
            throw new NotSupportedException("'IsNotNullExpression' is not supported.");
        }
        public virtual void Visit(KeywordExpression expression)
        {
            throw new NotSupportedException("'KeywordExpression' is not supported.");
        }
        public virtual void Visit(ContainsExpression expression)
        {
            throw new NotSupportedException("'ContainsExpression' is not supported.");
        }
        public virtual void Visit(QuotedStringValueExpression expression)
        {
            throw new NotSupportedException("'QuotedStringValueExpression' is not supported.");
        }
        public virtual void Visit(ScopeExpression expression)
        {
            throw new NotSupportedException("'ScopeExpression' is not supported.");
        }
        public virtual void Visit(DefaultScopeExpression expression)
        {
            throw new NotSupportedException("'DefaultScopeExpression' is not supported.");
        }
        public virtual void Visit(InExpression expression)
        {
            throw new NotSupportedException("'InExpression' is not supported.");
        }
        public virtual void Visit(EnumerableStringValueExpression expression)
        {
            throw new NotSupportedException("'EnumerableStringValueExpression' is not supported.");
        }

        public virtual void Visit(EnumerableNumericValueExpression expression)
        {
            throw new NotSupportedException("'EnumerableNumericValueExpression' is not supported.");
        }

        public virtual void Visit(BeginsWithExpression expression)
        {
            throw new NotSupportedException("'InExpression' is not supported.");
        }
    }

    /// <summary>
    /// Provides a collection of commonly reference list properties
    /// </summary>
    public static class GenericListProperty
    {
        /// <summary>
        /// Caches for the properties below. Each stays null until its property is first read, and
        /// from then on holds the instance that property returns.
        /// </summary>
        private static StringPropertyExpression _title;
        private static StringPropertyExpression _guid;
        private static NumericPropertyExpression _id;
        private static DatePropertyExpression _created;
        private static DatePropertyExpression _modified;
        private static NumericPropertyExpression _editor;
        private static NumericPropertyExpression _author;
        private static NumericPropertyExpression _moderationStatus;

        private static NumericPropertyExpression _akId;
        private static NumericPropertyExpression _akLanguageId;
        private static StringPropertyExpression _akLanguageCode;

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>The title.</value>
        public static StringPropertyExpression Title { get { return _title ?? (_title = PropertyExpression.CreateStringProperty("Title", Enums.PropertyCategory.Generic)); } }
        /// <summary>
        /// Same lazy pattern as Title. The ?? test and the assignment are not synchronized, so two
        /// threads reading a property for the first time can each build an instance, and the later
        /// write replaces the earlier one in the cache.
        /// </summary>
        public static NumericPropertyExpression AkId { get { return _akId ?? (_akId = PropertyExpression.CreateNumericProperty("AkId", Enums.PropertyCategory.Generic)); } }
        public static NumericPropertyExpression AkLanguageId { get { return _akLanguageId ?? (_akLanguageId = PropertyExpression.CreateNumericProperty("AkLanguageId", Enums.PropertyCategory.Generic)); } }
        public static StringPropertyExpression AkLanguageCode { get { return _akLanguageCode ?? (_akLanguageCode = PropertyExpression.CreateStringProperty("AkLanguageCode", Enums.PropertyCategory.Generic)); } }

        /// <summary>
        /// Gets the reference to "UniqueId"
        /// </summary>
        public static StringPropertyExpression UniqueId { get { return _guid ?? (_guid = PropertyExpression.CreateStringProperty("UniqueId", Enums.PropertyCategory.Generic)); } }
        /// <summary>
        /// Gets the reference to "ID"
        /// </summary>
        public static NumericPropertyExpression Id { get { return _id ?? (_id = PropertyExpression.CreateNumericProperty("ID", Enums.PropertyCategory.Generic)); } }
        /// <summary>
        /// Gets the created date property.
        /// </summary>
        /// <value>The created.</value>
        public static DatePropertyExpression Created { get { return _created ?? (_created = PropertyExpression.CreateDateProperty("Created", Enums.PropertyCategory.Generic)); } }
        /// <summary>
        /// Gets the modified.
        /// </summary>
        /// <value>The modified.</value>
        public static DatePropertyExpression Modified { get { return _modified ?? (_modified = PropertyExpression.CreateDateProperty("Modified", Enums.PropertyCategory.Generic)); } }
        /// <summary>
        /// Gets the ID of person who edited the item last time.
        /// </summary>
        public static NumericPropertyExpression Editor { get { return _editor ?? (_editor = PropertyExpression.CreateNumericProperty("Editor", Enums.PropertyCategory.Generic)); } }
        /// <summary>
        /// Gets the ID of person who submitted the item it
        /// </summary>
        public static NumericPropertyExpression Author { get { return _author ?? (_author = PropertyExpression.CreateNumericProperty("Author", Enums.PropertyCategory.Generic)); } }
        /// <summary>
        /// These cached nodes are shared objects. A mutable member set on one, for instance
        /// IncludeTimeValue on Created, changes what later EqualTo calls on that property produce
        /// for every caller.
        /// </summary>
        public static NumericPropertyExpression ModerationStatus { get { return _moderationStatus ?? (_moderationStatus = PropertyExpression.CreateNumericProperty("_ModerationStatus", Enums.PropertyCategory.Generic)); } }

        /// <summary>
        /// Unlike the cached properties, these helpers build a new node on each call, so changes
        /// made to one result do not reach others.
        /// </summary>
        public static NumericPropertyExpression GetNumericExpression(string propertyName)
        {
            return PropertyExpression.CreateNumericProperty(propertyName, Enums.PropertyCategory.Generic);
        }

        public static DatePropertyExpression GetDateExpression(string propertyName)
        {
            return PropertyExpression.CreateDateProperty(propertyName, Enums.PropertyCategory.Generic);
        }

        public static StringPropertyExpression GetStringExpression(string propertyName)
        {
            return PropertyExpression.CreateStringProperty(propertyName, Enums.PropertyCategory.Generic);
        }
    }

    /// <summary> 
    /// Represents list properties class 
    /// </summary> 
    public static class GenericListPropertyExpression
    {
        /// <summary> 
        /// Represents text property expression 
        /// </summary> 
        public static StringPropertyExpression GetStringProperty(string name)
        {
            return PropertyExpression.CreateStringProperty(name, Enums.PropertyCategory.Generic);
        }


        /// <summary> 
        /// Represents number property expression 
        /// </summary> 
        public static NumericPropertyExpression GetNumericProperty(string name)
        {
            return PropertyExpression.CreateNumericProperty(name, Enums.PropertyCategory.Generic);
        }

        /// <summary> 
        /// Represents date property expession 
        /// </summary> 
        public static DatePropertyExpression GetDateProperty(string name)
        {
            return PropertyExpression.CreateDateProperty(name, Enums.PropertyCategory.Generic);
        }

        /// <summary> 
        /// Represents boolean property expression 
        /// </summary> 
        public static BooleanPropertyExpression GetBooleanProperty(string name)
        {
            // The boolean and double factories exist only on this class; GenericListProperty
            // offers string, numeric and date nodes.
            return PropertyExpression.CreateBooleanProperty(name, Enums.PropertyCategory.Generic);
        }

        /// <summary> 
        /// Represents number property expression 
        /// </summary> 
        public static DoublePropertyExpression GetDoubleProperty(string name)
        {
            return PropertyExpression.CreateDoubleProperty(name, Enums.PropertyCategory.Generic);
        }
    }
}

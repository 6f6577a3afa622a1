/*
 * Builds query expression trees for list searches. It joins expressions with AND/OR, turns a
 * free-text term into title matches, widens title matches to a file-name property, and picks
 * property sets to select. It also translates refiners, advanced filters and persona rows into
 * typed comparisons. Filter translation runs through a switch on the column type, which picks a
 * typed property expression; a BuildExpression overload that switches on the lower-cased operator
 * text; and a fold onto a running expression. A null running expression means "no condition yet",
 * so the first piece is taken as is.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Kql;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common
{
    /// <summary>
    /// Holds no state of its own. Every method builds its result from its arguments, except
    /// AddNameFilter, which rewrites the Left and Right children of the tree it is given.
    /// </summary>
    public static class ExpressionUtility
    {
        /// <summary>
        /// When existingExpression is null, expressionToAdd is returned unchanged, even if it is
        /// null too. Folding pieces A, B, C from a null start gives (A And B) And C, so the earlier
        /// pieces always sit on the left.
        /// </summary>
        public static Expression BuildAndExpression(this Expression existingExpression, Expression expressionToAdd)
        {
            return (existingExpression == null
                        ? expressionToAdd
                        : existingExpression.And(expressionToAdd));
        }

        /// <summary>
        /// Same null rule as BuildAndExpression but joins with Or. Folding A, B, C from null gives
        /// (A Or B) Or C. The title filter, the multi-value filters and filters grouped by "or" all
        /// use this.
        /// </summary>
        public static Expression BuildOrExpression(Expression existingExpression, Expression expressionToAdd)
        {
            return (existingExpression == null
                        ? expressionToAdd
                        : existingExpression.Or(expressionToAdd));
        }

        /// <summary>
        /// Double quotes mark phrases. For `report "annual plan" final` the split gives ["report ",
        /// "annual plan", " final"]: the middle token becomes one Title Contains, and the outer
        /// tokens are split into words. The result is report Or annual plan Or final. Any token
        /// with a neighbour on both sides counts as a phrase, so in `a "b" c "d" e` the token " c "
        /// is also used whole, spaces included.
        /// </summary>
        public static Expression GetTitleFilter(string searchTerm)
        {
            // Stays null until at least one non-empty token or word is found. In that case the
            // method falls back to a single Contains on the whole search term, even when the term
            // is null, empty or only quotes and spaces.
            Expression titleFilter = null;
            if (!string.IsNullOrEmpty(searchTerm))
            {
                // Empty tokens appear when quotes are adjacent or at either end of the term. The
                // check below skips them, so they add no branch.
                string[] searchTokens = searchTerm.Split('"');
                for (int i = 0; i < searchTokens.Length; i++)
                {
                    if (!string.IsNullOrEmpty(searchTokens[i]))
                    {
                        // Whether the token has a neighbour on both sides depends only on its
                        // position in the split array, not on the actual quote count. An unclosed
                        // quote still makes the last token count as outer text.
                        bool isAnyTokenBeforeThis = i > 0;
                        bool isAnyTokenAfterThis = i + 1 < searchTokens.Length;
                        bool hasDoubleQuoteInSearchTerms = isAnyTokenBeforeThis && isAnyTokenAfterThis;
                        if (hasDoubleQuoteInSearchTerms)
                        {
                            // The phrase is used exactly as it sat between the quotes, with no
                            // trimming.
                            Expression titleExpr = GenericListProperty.Title.Contains(searchTokens[i]);
                            titleFilter = BuildOrExpression(titleFilter, titleExpr);
                        }
                        else
                        {
                            // Splitting on a single space keeps tabs and other whitespace inside a
                            // word. Each non-empty piece still adds its own OR branch.
                            string[] wordFilters = searchTokens[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // Each word adds its own Or branch, so a title matching any one word
                            // matches the whole filter.
                            foreach (string word in wordFilters)
                            {
                                Expression titleExpr = GenericListProperty.Title.Contains(word);
                                titleFilter = BuildOrExpression(titleFilter, titleExpr);
                            }
                        }
                    }
                }
            }

            // If we don't get a match for Title keyword - fire one compare for complete searchTerm just in case
            return (titleFilter != null ? titleFilter : GenericListProperty.Title.Contains(searchTerm));
        }


        /// <summary>
        /// Walks the tree recursively and returns the same root object it was given. And and Or
        /// nodes are changed in place by reassigning their children. A Contains on Title becomes
        /// (original Or FileLeafRef Contains same phrase), and every other node comes back
        /// unchanged. The type checks use exact GetType equality, so subclasses of these node types
        /// are not descended into. A null expr throws NullReferenceException at the first GetType
        /// call.
        /// </summary>
        public static Expression AddNameFilter(Expression expr)
        {
            if (expr.GetType() == typeof(AndExpression))
            {
                AndExpression andExp = (AndExpression)expr;

                // Both children are rewritten before the node is returned, so every nested Title
                // Contains under this node is widened.
                andExp.Left = ExpressionUtility.AddNameFilter(andExp.Left);
                andExp.Right = ExpressionUtility.AddNameFilter(andExp.Right);

                return andExp;
            }

            else if (expr.GetType() == typeof(OrExpression))
            {
                OrExpression orExp = (OrExpression)expr;

                orExp.Left = ExpressionUtility.AddNameFilter(orExp.Left);
                orExp.Right = ExpressionUtility.AddNameFilter(orExp.Right);

                return orExp;
            }

            else if (expr.GetType() == typeof(ContainsExpression))
            {
                ContainsExpression contExpr = (ContainsExpression)expr;

                // Only Contains nodes whose property Equals the shared Title property are widened.
                // Contains on any other property is left as is.
                if (contExpr.Property.Equals(GenericListProperty.Title))
                {
                    // Assumes the phrase is a StringValueExpression. Any other phrase type makes
                    // this cast throw InvalidCastException.
                    string phr = ((StringValueExpression)contExpr.Phrase).Value;

                    Expression fileNameExpr = PropertyExpression.CreateStringProperty("FileLeafRef").Contains(phr);

                    // The original Contains node stays as the left operand. A Title match "plan"
                    // becomes Title Contains plan Or FileLeafRef Contains plan.
                    expr = ExpressionUtility.BuildOrExpression(contExpr, fileNameExpr);

                    return expr;
                }
                else
                    return expr;

            }
            else
                return expr;
        }


        #region Fields to be selected

        /// <summary>
        /// Default fields to be selected
        /// </summary>
        public static HashSet<PropertyExpression> SelectDefaultFields()
        {
            // A new set is built on each call, so callers such as SelectDefaultFieldsUnionWith can
            // add to it without changing what later calls return.
            return new HashSet<PropertyExpression> {
                GenericListProperty.Id,
                GenericListProperty.UniqueId,
                GenericListProperty.AkId,
                GenericListProperty.AkLanguageId,
                GenericListProperty.AkLanguageCode,
                GenericListProperty.Title,
                GenericListProperty.Created,
                GenericListProperty.Modified
            };
        }

        /// <summary>
        /// Default id Fields to be selected 
        /// </summary>
        public static HashSet<PropertyExpression> SelectIdFields()
        {
            // The default set without Title, Created and Modified.
            return new HashSet<PropertyExpression> {
                GenericListProperty.Id,
                GenericListProperty.UniqueId,
                GenericListProperty.AkId,
                GenericListProperty.AkLanguageId,
                GenericListProperty.AkLanguageCode,
            };
        }

        /// <summary>
        /// Default multilingual Id fields to be selected to support multiple languages searches and filters to adding identifier fields to KQL query
        /// </summary>
        public static HashSet<PropertyExpression> SelectMultilingualIdFields()
        {
            // The three Ak properties only, without Id and UniqueId.
            return new HashSet<PropertyExpression> {
                GenericListProperty.AkId,
                GenericListProperty.AkLanguageId,
                GenericListProperty.AkLanguageCode,
            };
        }

        /// <summary>
        /// Default fields to be selected along with additional custom fields.
        /// </summary>
        public static HashSet<PropertyExpression> SelectDefaultFieldsUnionWith(string[] stringFields)
        {
            // UnionWith adds the custom fields into the new default set. A custom name that the
            // set treats as equal to a default field is not added twice.
            HashSet<PropertyExpression> fields = SelectDefaultFields();
            fields.UnionWith(SelectStringFields(stringFields));
            return fields;
        }


        /// <summary>
        /// Default id Fields to be selected along with additional custom fields.
        /// </summary>
        public static HashSet<PropertyExpression> SelectIdFieldsUnionWith(string[] stringFields)
        {
            // Same union as SelectDefaultFieldsUnionWith, but starting from the id-only set.
            HashSet<PropertyExpression> fields = SelectIdFields();
            fields.UnionWith(SelectStringFields(stringFields));
            return fields;
        }

        /// <summary>
        /// Parses list of strings and returns a collection of string fields.
        /// </summary>
        public static HashSet<PropertyExpression> SelectStringFields(string[] stringFields)
        {
            HashSet<PropertyExpression> fields = new HashSet<PropertyExpression>();
            // Null and empty arrays both give an empty set rather than null, so the union methods
            // can call UnionWith without a check.
            if (stringFields == null || stringFields.Length == 0)
                return fields;

            foreach (string stringProperty in stringFields)
            {
                // Each name becomes a string property. Names the HashSet treats as equal collapse
                // to one entry.
                fields.Add(GenericListPropertyExpression.GetStringProperty(stringProperty));
            }

            return fields;
        }

        #endregion

        #region filter condition

        /// <summary>
        /// Refiners are matched by lower-cased property name, and names with no case are ignored.
        /// Author, editor and status pieces are ANDed in refiner order as they come. The date
        /// refiners are only recorded during the loop and applied after it as a range on Modified.
        /// The result is null when no refiner produces a piece.
        /// </summary>
        public static Expression BuildRefinementExpression(SearchProperties search)
        {
            Expression expr = null;
            bool isStartDate = false, isEndDate = false;
            DateTime startDate = DateTime.MinValue,
                     endDate = DateTime.MaxValue;
            foreach (Refinement r in search.Refiners)
            {
                switch (r.Property.Name.ToLower())
                {
                    case "startdt":
                        isStartDate = true;
                        // Convert.ToDateTime throws FormatException for text it cannot read. When
                        // startdt appears more than once, the last value wins, and the same holds
                        // for enddt.
                        startDate = Convert.ToDateTime(r.Data);
                        break;

                    case "enddt":
                        isEndDate = true;
                        endDate = Convert.ToDateTime(r.Data);
                        break;

                    case "author":
                        int authorId;
                        // When Data is not an integer, TryParse leaves authorId at 0, so the
                        // filter becomes Author EqualTo 0 instead of being skipped. The editor
                        // case below behaves the same way.
                        int.TryParse(r.Data, out authorId);

                        Expression authorExpr = GenericListProperty.Author.EqualTo(authorId);
                        expr = BuildAndExpression(expr, authorExpr);
                        break;

                    case "editor":
                        int editorId;
                        int.TryParse(r.Data, out editorId);

                        Expression editorexpr = GenericListProperty.Editor.EqualTo(editorId);
                        expr = BuildAndExpression(expr, editorexpr);
                        break;

                    case "status":
                        // The status text is compared as given, with no parsing or case change.
                        Expression statusexpr = new StringPropertyExpression("_ModerationStatus").EqualTo(r.Data);
                        expr = BuildAndExpression(expr, statusexpr);
                        break;
                }
            }



            //if start and end date both are present, use between
            if (isStartDate && isEndDate)
            {
                // With both bounds, Modified must fall in the inclusive range start to end, joined
                // by the & operator. With only one bound, the branches below use a single
                // open-ended comparison.
                Expression dateRangeEpr = new DatePropertyExpression("Modified").GreaterThanOrEqualTo(startDate)
                       & new DatePropertyExpression("Modified").LessThanOrEqualTo(endDate);

                expr = BuildAndExpression(expr, dateRangeEpr);
            }
            else if (isStartDate)//IF start date present, get values newer than start date
            {
                Expression startDateExpr = new DatePropertyExpression("Modified").GreaterThanOrEqualTo(startDate);
                expr = BuildAndExpression(expr, startDateExpr);
            }
            else if (isEndDate)//if only end date present, get values older than end date
            {
                Expression endDateExpr = new DatePropertyExpression("Modified").LessThanOrEqualTo(endDate);
                expr = BuildAndExpression(expr, endDateExpr);
            }

            return expr;
        }

        /// <summary>
        /// Each filter is folded onto the running expression with its own groupOperator, left to
        /// right with no precedence. For F1 "and", F2 "or", F3 "and" the trace gives F1, then F1 Or
        /// F2, then (F1 Or F2) And F3. The first filter's operator only matters if it is neither
        /// "and" nor "or". A null list throws when the loop begins.
        /// </summary>
        public static Expression BuildAdvancedFilterExpression(List<AdvancedFilter> advFilters)
        {
            Expression expr = null;

            foreach (AdvancedFilter filter in advFilters)
            {
                // The literal "$null" value turns the filter into a presence test. "is equal to"
                // (trimmed, any case) gives IsNull. Any other operator gives IsNotNull, whatever
                // the column type.
                if (filter.columnValue == "$null")
                {
                    if (filter.columnOperator.ToLower().Trim() == "is equal to")
                    {
                        Expression nullexpr = new IsNullExpression(new StringPropertyExpression(filter.columnFilter));
                        expr = BuildAndOrExpression(filter.groupOperator, nullexpr, expr);
                    }
                    else
                    {
                        Expression nonnullexpr = new IsNotNullExpression(new StringPropertyExpression(filter.columnFilter));
                        expr = BuildAndOrExpression(filter.groupOperator, nonnullexpr, expr);
                    }
                }
                else
                {
                    // Column types not listed here match no case, so the filter leaves the running
                    // expression unchanged.
                    switch (filter.columnType.ToLower())
                    {
                        case "text":
                        case "multiline":
                        case "richtext":
                        case "radio":
                        case "choice":
                        case "taxonomyfieldtype":
                        case "file":
                            Expression stringEpr = null;
                            int num;
                            // For every listed type except "text", an integer value is treated as
                            // a lookup id through a numeric property with LookupId set. For
                            // example, choice "42" compares as a number, while text "42" compares
                            // as a string. The numeric overload returns null for "contains", "in"
                            // and "begins with".
                            if (int.TryParse(filter.columnValue, out num) && (filter.columnType.ToLower() != "text"))
                            {
                                NumericPropertyExpression np = new NumericPropertyExpression(filter.columnFilter);
                                np.LookupId = true;
                                stringEpr = BuildExpression(filter, np);
                            }
                            else
                            {
                                StringPropertyExpression sp = new StringPropertyExpression(filter.columnFilter);
                                stringEpr = BuildExpression(filter, sp);
                            }
                            expr = BuildAndOrExpression(filter.groupOperator, stringEpr, expr);
                            break;

                        case "lookup":
                            Expression lookupExpr = null;
                            // Lookup columns switch to the numeric lookup-id form for any integer
                            // value. Other values compare as strings.
                            if (int.TryParse(filter.columnValue, out num))
                            {
                                NumericPropertyExpression np = new NumericPropertyExpression(filter.columnFilter);
                                np.LookupId = true;
                                lookupExpr = BuildExpression(filter, np);
                            }
                            else
                            {
                                StringPropertyExpression sp = new StringPropertyExpression(filter.columnFilter);
                                lookupExpr = BuildExpression(filter, sp);
                            }
                            expr = BuildAndOrExpression(filter.groupOperator, lookupExpr, expr);
                            break;


                        case "date":
                        case "datetime":
                            // Every date and datetime filter sets IncludeTimeValue before building
                            // the comparison.
                            DatePropertyExpression dp = new DatePropertyExpression(filter.columnFilter);
                            dp.IncludeTimeValue = true;
                            Expression dateExpr = BuildExpression(filter, dp);
                            expr = BuildAndOrExpression(filter.groupOperator, dateExpr, expr);
                            break;


                        case "boolean":
                            BooleanPropertyExpression bp = new BooleanPropertyExpression(filter.columnFilter);
                            Expression boolExpr = BuildExpression(filter, bp);
                            expr = BuildAndOrExpression(filter.groupOperator, boolExpr, expr);
                            break;

                        case "number":
                            NumericPropertyExpression np1 = new NumericPropertyExpression(filter.columnFilter);
                            Expression numExpr = BuildExpression(filter, np1);
                            expr = BuildAndOrExpression(filter.groupOperator, numExpr, expr);
                            break;

                        case "userselector":
                            // The value is a semicolon list of user ids, each parsed with
                            // Convert.ToInt64. A non-numeric or empty piece, such as one left by a
                            // trailing ";", throws FormatException. For "5;9", "is equal to" gives
                            // col=5 Or col=9, while "is not equal to" gives col<>5 And col<>9, so
                            // the user matches none of the ids.
                            string[] values = filter.columnValue.Split(';');
                            Expression userExpr = null;
                            foreach (string value in values)
                            {
                                NumericPropertyExpression np = new NumericPropertyExpression(filter.columnFilter);
                                np.LookupId = true;
                                Expression userExpr2 = BuildExpression(filter, value, np);
                                if (filter.columnOperator.ToLower() == "is not equal to")
                                {
                                    userExpr = BuildAndExpression(userExpr, userExpr2);
                                }
                                else
                                {
                                    userExpr = BuildOrExpression(userExpr, userExpr2);
                                }

                            }
                            expr = BuildAndOrExpression(filter.groupOperator, userExpr, expr);
                            break;

                        case "multichoice":
                        case "lookupmulti":
                            // Values are split on commas without trimming, so "a, b" compares " b"
                            // with its leading space. Pieces are ANDed for "is not equal to" and
                            // ORed otherwise, as in the user selector case.
                            string[] importedInValues = filter.columnValue.Split(',');
                            Expression multiExpr = null;
                            foreach (string value in importedInValues)
                            {
                                StringPropertyExpression sp = new StringPropertyExpression(filter.columnFilter);
                                Expression multiExpr2 = BuildExpression(filter, value, sp);
                                if (filter.columnOperator.ToLower() == "is not equal to")
                                {
                                    multiExpr = BuildAndExpression(multiExpr, multiExpr2);
                                }
                                else
                                {
                                    multiExpr = BuildOrExpression(multiExpr, multiExpr2);
                                }
                            }
                            expr = BuildAndOrExpression(filter.groupOperator, multiExpr, expr);
                            break;

                        case "taxonomyfieldtypemulti":
                            // Semicolon-separated pieces are each trimmed. An integer piece
                            // compares as a lookup id and any other piece compares as a string, so
                            // one filter can mix both kinds.
                            string[] multiValues = filter.columnValue.Split(';');
                            Expression txnMultiExpr = null;
                            foreach (string value in multiValues)
                            {
                                if (int.TryParse(value, out num))
                                {
                                    NumericPropertyExpression np = new NumericPropertyExpression(filter.columnFilter);
                                    np.LookupId = true;
                                    string valueBuf = value.Trim();
                                    Expression txnMultiExpr2 = BuildExpression(filter, valueBuf, np);

                                    if (filter.columnOperator.ToLower() == "is not equal to")
                                    {
                                        txnMultiExpr = BuildAndExpression(txnMultiExpr, txnMultiExpr2);
                                    }
                                    else
                                    {
                                        txnMultiExpr = BuildOrExpression(txnMultiExpr, txnMultiExpr2);
                                    }
                                }
                                else
                                {
                                    StringPropertyExpression sp = new StringPropertyExpression(filter.columnFilter);
                                    string valueBuf = value.Trim();
                                    Expression txnMultiExpr2 = BuildExpression(filter, valueBuf, sp);

                                    if (filter.columnOperator.ToLower() == "is not equal to")
                                    {
                                        txnMultiExpr = BuildAndExpression(txnMultiExpr, txnMultiExpr2);
                                    }
                                    else
                                    {
                                        txnMultiExpr = BuildOrExpression(txnMultiExpr, txnMultiExpr2);
                                    }
                                }
                            }
                            expr = BuildAndOrExpression(filter.groupOperator, txnMultiExpr, expr);
                            break;
                    }
                }
            }
            return expr;
        }


        /// <summary>
        /// Maps the operator text to a string comparison on the filter's own value. An operator not
        /// listed returns null.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, StringPropertyExpression expr)
        {
            Expression expr1 = null;
            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                    expr1 = expr.Contains(filter.columnValue);
                    break;

                case "in":
                    expr1 = expr.In(filter.columnValue);
                    break;

                case "begins with":
                    expr1 = expr.BeginsWith(filter.columnValue);
                    break;

                case "is equal to":
                    expr1 = expr.EqualTo(filter.columnValue);
                    break;

                case "is not equal to":
                    expr1 = expr.NotEqualTo(filter.columnValue);
                    break;

                case "is greater than":
                    expr1 = expr.GreaterThan(filter.columnValue);
                    break;

                case "is less than":
                    expr1 = expr.LessThan(filter.columnValue);
                    break;

                case "is greater than or equal to":
                    expr1 = expr.GreaterThanOrEqualTo(filter.columnValue);
                    break;

                case "is less than or equal to":
                    expr1 = expr.LessThanOrEqualTo(filter.columnValue);
                    break;
            }
            return expr1;
        }



        /// <summary>
        /// Same mapping as the overload above, but for one piece of a split value list instead of
        /// the whole value.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, string columnValue, StringPropertyExpression expr)
        {
            Expression expr1 = null;
            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                    expr1 = expr.Contains(columnValue);
                    break;

                case "in":
                    expr1 = expr.In(columnValue);
                    break;

                case "begins with":
                    expr1 = expr.BeginsWith(columnValue);
                    break;

                case "is equal to":
                    expr1 = expr.EqualTo(columnValue);
                    break;

                case "is not equal to":
                    expr1 = expr.NotEqualTo(columnValue);
                    break;

                case "is greater than":
                    expr1 = expr.GreaterThan(columnValue);
                    break;

                case "is less than":
                    expr1 = expr.LessThan(columnValue);
                    break;

                case "is greater than or equal to":
                    expr1 = expr.GreaterThanOrEqualTo(columnValue);
                    break;

                case "is less than or equal to":
                    expr1 = expr.LessThanOrEqualTo(columnValue);
                    break;
            }
            return expr1;
        }

        /// <summary>
        /// For "date" columns a bare day becomes a whole-day span. Its end is that day at 23:59:59,
        /// and both bounds are converted to UTC. On day D, "is equal to" gives D 00:00:00 to D
        /// 23:59:59, and "is not equal to" gives before D Or after D 23:59:59. "is greater than"
        /// starts after the day ends, and "is less than or equal to" includes the whole day.
        /// "datetime" columns compare the exact instant.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, DatePropertyExpression expr)
        {
            Expression dateExpr = null;

            // The value is parsed before the operator is checked, so an unreadable value throws
            // even for "contains" and "in", which return null. ToUniversalTime treats a parsed
            // value of unspecified kind as local time.
            DateTime dt = Convert.ToDateTime(filter.columnValue);
            dt = dt.ToUniversalTime();

            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                case "in":
                    break;

                case "is equal to":
                    if (filter.columnType.ToLower() == "date")
                    {
                        // The lower bound uses the parsed value as given, not its Date part. If
                        // the value carries a time of day, the span runs from that time to the end
                        // of that day.
                        dateExpr = expr.GreaterThanOrEqualTo(dt);

                        /* 59 seconds and converting to UTC time */
                        DateTime startDate = Convert.ToDateTime(filter.columnValue);
                        DateTime endDate = startDate.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                        endDate = endDate.ToUniversalTime();

                        Expression emtsExpr = expr.LessThanOrEqualTo(endDate);
                        dateExpr = BuildAndExpression(dateExpr, emtsExpr);
                    }
                    else
                    {
                        dateExpr = expr.EqualTo(dt);
                    }

                    break;

                case "is not equal to":
                    if (filter.columnType.ToLower() == "date")
                    {
                        dateExpr = expr.LessThan(dt);
                        /* 59 seconds and converting to UTC time */
                        DateTime startDate = Convert.ToDateTime(filter.columnValue).Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                        startDate = startDate.ToUniversalTime();
                        Expression emtsExpr = expr.GreaterThan(startDate);
                        dateExpr = BuildOrExpression(dateExpr, emtsExpr);
                    }
                    else
                    {
                        dateExpr = expr.NotEqualTo(dt);
                    }
                    break;

                case "is greater than":
                    if (filter.columnType.ToLower() == "date")
                    {
                        /* 59 seconds and converting to UTC time */
                        DateTime startDate = Convert.ToDateTime(filter.columnValue);
                        DateTime endDate = startDate.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                        endDate = endDate.ToUniversalTime();

                        dateExpr = expr.GreaterThan(endDate);
                    }
                    else
                    {
                        dateExpr = expr.GreaterThan(dt);
                    }
                    break;

                // "is less than" and "is greater than or equal to" use the parsed instant for both
                // column types, so for a date both compare against the start of the day.
                case "is less than":
                    dateExpr = expr.LessThan(dt);
                    break;

                case "is greater than or equal to":
                    dateExpr = expr.GreaterThanOrEqualTo(dt);
                    break;

                case "is less than or equal to":
                    if (filter.columnType.ToLower() == "date")
                    {
                        /* 59 seconds and converting to UTC time */
                        DateTime startDate = Convert.ToDateTime(filter.columnValue);
                        DateTime endDate = startDate.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                        endDate = endDate.ToUniversalTime();

                        dateExpr = expr.LessThanOrEqualTo(endDate);
                    }
                    else
                    {
                        dateExpr = expr.LessThanOrEqualTo(dt);
                    }
                    break;
            }
            return dateExpr;
        }



        /// <summary>
        /// Convert.ToBoolean accepts "true" and "false" in any case. Any other text throws
        /// FormatException. Only equality and inequality produce an expression; every other
        /// operator returns null.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, BooleanPropertyExpression expr)
        {
            Expression expr1 = null;

            Boolean val = Convert.ToBoolean(filter.columnValue);

            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                case "in":
                    break;

                case "is equal to":
                    expr1 = expr.EqualTo(val);
                    break;

                case "is not equal to":
                    expr1 = expr.NotEqualTo(val);
                    break;

                case "is greater than":
                    break;

                case "is less than":
                    break;

                case "is greater than or equal to":
                    break;

                case "is less than or equal to":
                    break;
            }
            return expr1;
        }



        /// <summary>
        /// The whole value is parsed with Convert.ToInt64, which throws on non-integer text. The
        /// six comparison operators map directly, while "contains", "in" and unlisted operators
        /// return null.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, NumericPropertyExpression expr)
        {
            Expression expr1 = null;
            Int64 val = Convert.ToInt64(filter.columnValue);


            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                case "in":
                    break;

                case "is equal to":
                    expr1 = expr.EqualTo(val);
                    break;

                case "is not equal to":
                    expr1 = expr.NotEqualTo(val);
                    break;

                case "is greater than":
                    expr1 = expr.GreaterThan(val);
                    break;

                case "is less than":
                    expr1 = expr.LessThan(val);
                    break;

                case "is greater than or equal to":
                    expr1 = expr.GreaterThanOrEqualTo(val);
                    break;

                case "is less than or equal to":
                    expr1 = expr.LessThanOrEqualTo(val);
                    break;
            }
            return expr1;
        }


        /// <summary>
        /// Same mapping as the overload above, but for one value taken from a split list, such as a
        /// single user id or taxonomy id.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, string colValue, NumericPropertyExpression expr)
        {
            Expression expr1 = null;
            Int64 val = Convert.ToInt64(colValue);


            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                case "in":
                    break;

                case "is equal to":
                    expr1 = expr.EqualTo(val);
                    break;

                case "is not equal to":
                    expr1 = expr.NotEqualTo(val);
                    break;

                case "is greater than":
                    expr1 = expr.GreaterThan(val);
                    break;

                case "is less than":
                    expr1 = expr.LessThan(val);
                    break;

                case "is greater than or equal to":
                    expr1 = expr.GreaterThanOrEqualTo(val);
                    break;

                case "is less than or equal to":
                    expr1 = expr.LessThanOrEqualTo(val);
                    break;
            }
            return expr1;
        }


        private static Expression BuildExpression(AdvancedFilter filter, DoublePropertyExpression expr)
        {
            Expression expr1 = null;
            double val = Convert.ToDouble(filter.columnValue);


            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                case "in":
                    break;

                case "is equal to":
                    expr1 = expr.EqualTo(val);
                    break;

                case "is not equal to":
                    expr1 = expr.NotEqualTo(val);
                    break;

                case "is greater than":
                    expr1 = expr.GreaterThan(val);
                    break;

                case "is less than":
                    expr1 = expr.LessThan(val);
                    break;

                case "is greater than or equal to":
                    expr1 = expr.GreaterThanOrEqualTo(val);
                    break;

                case "is less than or equal to":
                    expr1 = expr.LessThanOrEqualTo(val);
                    break;
            }
            return expr1;
        }


        /// <summary>
        /// Only "contains" and "in" apply to a numeric multi-value property. Every other operator
        /// returns null.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, NumericMultiValuePropertyExpression expr)
        {
            Expression expr1 = null;
            Int64 val = Convert.ToInt64(filter.columnValue);

            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                    expr1 = expr.Contains(val);
                    break;

                case "in":
                    expr1 = expr.In(val);
                    break;

            }
            return expr1;
        }

        /// <summary>
        /// Date counterpart of the numeric multi-value overload. The value is parsed before the
        /// operator is checked, so bad text throws whatever the operator is.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, DateMultiValuePropertyExpression expr)
        {
            Expression expr1 = null;
            DateTime val = Convert.ToDateTime(filter.columnValue);

            switch (filter.columnOperator.ToLower())
            {
                case "contains":
                    expr1 = expr.Contains(val);
                    break;

                case "in":
                    expr1 = expr.In(val);
                    break;
            }
            return expr1;
        }

        /// <summary>
        /// Splits the value on commas and ORs one piece per value, for "contains" and "in" alike.
        /// For "x,y" the result is Contains x Or Contains y. Any other operator leaves the result
        /// null.
        /// </summary>
        private static Expression BuildExpression(AdvancedFilter filter, StringMultiValuePropertyExpression expr)
        {
            Expression expr1 = null;
            string[] importedInValues = filter.columnValue.Split(',');

            foreach (string value in importedInValues)
            {
                switch (filter.columnOperator.ToLower())
                {
                    case "contains":
                        Expression containsExpr = expr.Contains(value);
                        expr1 = BuildOrExpression(expr1, containsExpr);
                        break;

                    case "in":
                        Expression expr2 = null;
                        expr2 = expr.In(value);
                        expr1 = BuildOrExpression(expr1, expr2);
                        break;
                }
            }

            return expr1;
        }

        /// <summary>
        /// The new piece joins on the right of the existing expression. A group operator other than
        /// "and" or "or" (any case) returns null, and that null becomes the new running expression
        /// in the caller.
        /// </summary>
        private static Expression BuildAndOrExpression(String groupOperator, Expression expr, Expression existingExpr)
        {
            Expression expr1 = null;
            switch (groupOperator.ToLower())
            {
                case "and":
                    expr1 = BuildAndExpression(existingExpr, expr);
                    break;

                case "or":
                    expr1 = BuildOrExpression(existingExpr, expr);
                    break;
            }
            return expr1;
        }


        /// <summary>
        /// Matches items where the user is the author or the editor.
        /// </summary>
        public static Expression BuildAuthorEditorExpression(int userId)
        {
            Expression authorExpr = GenericListProperty.Author.EqualTo(userId);
            Expression editorExpr = GenericListProperty.Editor.EqualTo(userId);

            return authorExpr.Or(editorExpr);
        }


        /// <summary>
        /// Rows are folded in list order by their lower-cased RowOperator, left to right, like the
        /// advanced filters. A row whose operator is neither "and" nor "or" is skipped and the
        /// running expression is kept. An empty list returns null.
        /// </summary>
        public static Expression BuildPersonaQueryExpression(List<FilterExpression> filterExpressions)
        {
            Expression expr = null;
            for (int i = 0; i < filterExpressions.Count; i++)
            {
                switch (filterExpressions[i].RowOperator.ToLower())
                {
                    case "and":
                        expr = BuildAndExpression(expr, BuildPersonaFilterExpression(filterExpressions[i]));
                        break;

                    case "or":
                        expr = BuildOrExpression(expr, BuildPersonaFilterExpression(filterExpressions[i]));
                        break;
                }
            }
            return expr;
        }

        /// <summary>
        /// Copies the row into an AdvancedFilter so the typed BuildExpression overloads can be
        /// reused. The accepted types add "string", "bool" and "int" as aliases, and lookup or
        /// multi-value types are not handled. Unlike the advanced filters, string-like types always
        /// compare as strings, even when the value is numeric. An unknown type returns null.
        /// </summary>
        public static Expression BuildPersonaFilterExpression(FilterExpression filterDto)
        {
            Expression expr = null;
            AdvancedFilter filter = new AdvancedFilter()
            {
                columnFilter = filterDto.Field,
                columnOperator = filterDto.Operator,
                columnType = filterDto.FieldType,
                columnValue = filterDto.FieldValue,
                groupOperator = filterDto.RowOperator
            };

            // RowOperator is copied into groupOperator but not read here. The joining happens in
            // BuildPersonaQueryExpression.
            switch (filter.columnType.ToLower())
            {
                case "string":
                case "text":
                case "multiline":
                case "richtext":
                case "radio":
                case "choice":
                case "taxonomyfieldtype":
                    StringPropertyExpression sp = new StringPropertyExpression(filter.columnFilter);
                    Expression stringExpr = BuildExpression(filter, sp);
                    expr = stringExpr;
                    break;
                case "date":
                case "datetime":
                    // As in the advanced filters, "date" here gets the whole-day spans and
                    // "datetime" gets exact comparisons.
                    DatePropertyExpression dp = new DatePropertyExpression(filter.columnFilter);
                    dp.IncludeTimeValue = true;
                    Expression dateExpr = BuildExpression(filter, dp);
                    expr = dateExpr;
                    break;
                case "bool":
                case "boolean":
                    BooleanPropertyExpression bp = new BooleanPropertyExpression(filter.columnFilter);
                    Expression boolExpr = BuildExpression(filter, bp);
                    expr = boolExpr;
                    break;
                case "int":
                case "number":
                    NumericPropertyExpression np1 = new NumericPropertyExpression(filter.columnFilter);
                    Expression numExpr = BuildExpression(filter, np1);
                    expr = numExpr;
                    break;
            }

            return expr;
        }
   
        #endregion
    }
}

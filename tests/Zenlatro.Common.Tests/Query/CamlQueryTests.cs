/*
 * Tests the CAML builder, which turns CamlQueryCriteria into a View XML string together with the
 * names of the selected fields. It checks escaping, lookup fields, sort order, recursive scope and
 * the row limit, as well as how the builder handles negation.
 */
using System;
using Xunit;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Tests.Query
{
    public class CamlQueryTests
    {
        [Fact]
        public void BuildsViewXmlWithEscapedFilterLookupFieldsOrderAndScope()
        {
            // IsRecursive true is expected to add Scope='RecursiveAll' to the View element.
            var criteria = new CamlQueryCriteria
            {
                Filter = GenericListProperty.Title.EqualTo("R&D") & GenericListProperty.Author.EqualTo(7),
                IsRecursive = true
            };
            criteria.SelectFields.Add(GenericListProperty.Title);
            criteria.OrderBy.Add(new SortOrder(GenericListProperty.Modified, SortDirection.Descending));

            // The second argument becomes the RowLimit, 50 here.
            var request = CamlQueryRequestBuilder.Build(criteria, 50);

            // The & in "R&D" is expected as &amp;, Author as a lookup compared by Id with
            // LookupId="TRUE" and a Number value, and Descending as Ascending="FALSE".
            Assert.Equal("<View Scope='RecursiveAll'><ViewFields><FieldRef Name=\"Title\"/></ViewFields><Query><Where>"
                + "<And><Eq><FieldRef Name =\"Title\"/><Value Type=\"Text\">R&amp;D</Value></Eq>"
                + "<Eq><FieldRef Name =\"Author\" LookupId=\"TRUE\"/><Value Type=\"Number\">7</Value></Eq></And>"
                + "</Where><OrderBy><FieldRef Name=\"Modified\" Ascending=\"FALSE\"></FieldRef></OrderBy></Query><RowLimit>50</RowLimit></View>",
                request.QueryText);
            Assert.Equal(new[] { "Title" }, request.ReturnProperties);
        }

        [Fact]
        public void DoubleNegationIsDroppedAndARemainingNotIsRefused()
        {
            var idIsOne = GenericListProperty.Id.EqualTo(1);

            // !!idIsOne is expected to become the plain Eq; without IsRecursive the View has no
            // Scope, and an empty OrderBy element is still written.
            Assert.Equal("<View><Query><Where><Eq><FieldRef Name =\"ID\"/><Value Type=\"Number\">1</Value></Eq></Where><OrderBy></OrderBy></Query><RowLimit>10</RowLimit></View>",
                CamlQueryRequestBuilder.Build(new CamlQueryCriteria { Filter = !!idIsOne }, 10).QueryText);
            // A single negation that cannot be cancelled is expected to fail, because the builder
            // has no Not element to write.
            Assert.Throws<NotSupportedException>(() => CamlQueryRequestBuilder.Build(new CamlQueryCriteria { Filter = !idIsOne & !idIsOne }, 10));
        }
    }
}

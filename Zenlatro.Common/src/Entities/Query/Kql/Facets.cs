/*
 * Read-only collection of facets indexed by property name. The constructor copies the given facets
 * into a dictionary keyed by Property.Name. The name and PropertyExpression indexers return the
 * stored facet, while the typed indexers also cast it to StringFacet, NumericFacet or DateFacet.
 * HasFacet tests for a name so callers can check before indexing, and enumeration yields the
 * stored facets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class Facets : IEnumerable<Facet<PropertyExpression>>
    {
        private readonly Dictionary<string, Facet<PropertyExpression>> _items;

        public Facets()
            : this(null)
        {
        }

        public Facets(ICollection<Facet<PropertyExpression>> facets)
        {
            _items = new Dictionary<string, Facet<PropertyExpression>>();
            // A null list, as passed by the parameterless constructor, leaves the collection
            // empty.
            if (facets != null)
            {
                foreach (var f in facets)
                {
                    // Duplicate names overwrite: with two facets for Title, the later one is kept.
                    // Keys use the default case-sensitive string comparison.
                    if (_items.ContainsKey(f.Property.Name))
                    {
                        _items[f.Property.Name] = f;
                    }
                    else
                    {
                        _items.Add(f.Property.Name, f);
                    }
                }
            }
        }

        public Facet<PropertyExpression> this[string propertyName]
        {
            // An unknown name throws KeyNotFoundException, as do all the indexers below; call
            // HasFacet first when absence is possible.
            get { return _items[propertyName]; }
        }

        public Facet<PropertyExpression> this[PropertyExpression property]
        {
            get { return _items[property.Name]; }
        }

        public StringFacet this[StringPropertyExpression property]
        {
            // The as cast yields null rather than an exception when the facet stored under that
            // name is of another type; the same holds for every typed indexer.
            get { return _items[property.Name] as StringFacet; }
        }

        public NumericFacet this[NumericPropertyExpression property]
        {
            get { return _items[property.Name] as NumericFacet; }
        }

        public DateFacet this[DatePropertyExpression property]
        {
            get { return _items[property.Name] as DateFacet; }
        }

        public StringFacet this[StringMultiValuePropertyExpression property]
        {
            get { return _items[property.Name] as StringFacet; }
        }

        public NumericFacet this[NumericMultiValuePropertyExpression property]
        {
            get { return _items[property.Name] as NumericFacet; }
        }

        public DateFacet this[DateMultiValuePropertyExpression property]
        {
            get { return _items[property.Name] as DateFacet; }
        }

        public IEnumerator<Facet<PropertyExpression>> GetEnumerator()
        {
            // Order follows the dictionary's values, which is not guaranteed to match the input
            // order.
            return _items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.Values.GetEnumerator();
        }

        public bool HasFacet(PropertyExpression property)
        {
            return HasFacet(property.Name);
        }

        public bool HasFacet(string propertyName)
        {
            return _items.ContainsKey(propertyName);
        }
    }
}

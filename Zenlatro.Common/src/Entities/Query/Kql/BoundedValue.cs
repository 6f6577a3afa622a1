using System;

// ReSharper disable once CheckNamespace
namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// Upper and lower bound class for the threshold to use with custom refiners
    /// </summary>
    /// <typeparam name="TU">The type of the bounds</typeparam>
    [Serializable]
    public class BoundedValue<TU>
    {
        /// <summary>
        /// LowerBound keeps the default of TU, for example DateTime.MinValue, when only the upper
        /// bound is given.
        /// </summary>
        public BoundedValue(TU upperBound)
        {
            UpperBound = upperBound;
        }

        /// <summary>
        /// Note the order: the upper bound comes first and the lower bound second.
        /// </summary>
        public BoundedValue(TU upperBound, TU lowerBound)
        {
            UpperBound = upperBound;
            LowerBound = lowerBound;
        }

        /// <summary>
        /// Gets or sets the upper bound.
        /// </summary>
        /// <value>The upper bound.</value>
        public TU UpperBound { get; set; }

        /// <summary>
        /// Gets or sets the lower bound.
        /// </summary>
        /// <value>The lower bound.</value>
        public TU LowerBound { get; set; }
    }
}

using System;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// Custom Refinemnt Filter value that allows us to build a metadata driven search filter
    /// </summary>
    [Serializable]
    public abstract class KqlTypedValue
    {
        /// <summary>
        /// Says how Value, which is always held as a string, should be read.
        /// </summary>
        public KqlValueType ValType { get; set; }

        public string Value { get; set; }
    }
}

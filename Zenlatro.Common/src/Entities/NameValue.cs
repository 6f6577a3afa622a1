/*
 * Simple name and value pair of strings, settable through either constructor.
 */
namespace Zenlatro.Common.Entities
{
    public class NameValue
    {
        public NameValue() { }
        public NameValue(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; set; }

        public string Value { get; set; }

    }
}

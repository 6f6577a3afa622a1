/*
 * Pairs a title with a value; the constructor's key argument becomes Title.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class DigiConfig
    {
        public DigiConfig(string key, string value)
        {
            Title = key;
            Value = value;
        }

        public string Title { get; set; }

        public string Value { get; set; }

    }
}

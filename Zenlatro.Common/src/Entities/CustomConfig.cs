/*
 * Carries a single storage connection string as a settings object.
 */
namespace Zenlatro.Common.Entities
{
    public class CustomConfig
    {
        public string StorageConnection { get; set; }
    }
}

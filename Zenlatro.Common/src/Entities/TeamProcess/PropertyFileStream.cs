using System.IO;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// An object that contains a stream to be stored in a workflow instance document library and
    /// metadata
    /// </summary>
    public class PropertyFileStream : IValidatable
    {
        public string ContentType { get; set; } = DefaultContentType;
        public PropertyFileStream() { }

        /// <summary>
        /// propertyValue is stored as the file name; Contents must be set separately before
        /// Validate passes.
        /// </summary>
        public PropertyFileStream(string propertyName, string propertyValue)
        {
            PropertyName = propertyName;
            FileName = propertyValue;
        }

        public Stream Contents { get; set; }

        /// <summary>
        /// Original file name prior to upload
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Name of the custom property defining the file attachment
        /// </summary>
        public string PropertyName { get; set; }

        public static readonly string DefaultContentType = "application/octet-stream";

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse ret = new ValidationResponse();
            ret.CheckRequired(nameof(Contents), Contents);
            ret.CheckRequired(nameof(FileName), FileName);
            ret.CheckRequired(nameof(PropertyName), PropertyName);
            // Validate has a side effect: a null or empty ContentType is reset to the default, so
            // the required check after it always passes.
            ContentType = Validator.Nvl(ContentType, DefaultContentType);
            ret.CheckRequired(nameof(ContentType), ContentType);
            return ret;
        }

        public override string ToString()
        {
            return $"FileName: {FileName}, PropertyName: {PropertyName}";
        }
    }
}

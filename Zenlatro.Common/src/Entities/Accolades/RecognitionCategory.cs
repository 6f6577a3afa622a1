using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.Accolades
{
    /// <summary>
    /// Models a recognition category with translated name and description. Validate applies the
    /// accolade length limits and assigns a generated id to a new, valid category.
    /// </summary>
    public class RecognitionCategory : IValidatable
    {
        public string Id { get; set; }
        public TextTranslations Name { get; set; }
        public Icon Image { get; set; }
        public TextTranslations Description { get; set; }
        public bool HasRecognitions { get; set; } = false;
        public bool HasActiveRecognitions { get; set; } = false;

        public RecognitionCategory() { }

        public RecognitionCategory(RecognitionCategory src)
        {
            Id = src.Id;
            Name = src.Name;
            Description = src.Description;
            Image = src.Image;
            HasRecognitions = src.HasRecognitions;
            HasActiveRecognitions = src.HasActiveRecognitions;
        }

        /// <summary>
        /// Replaces only the display fields; Id and both recognition flags are left as they are.
        /// </summary>
        public void Update(RecognitionCategory update)
        {
            Name = update.Name;
            Image = update.Image;
            Description = update.Description;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            var result = new ValidationResponse();
            
            if (Name != null)
            {
                // The limit is set on the name before the check, so the check enforces the
                // accolade name length.
                Name.MaxTextLength = Accolade.MaxNameLength;
            }
            result.CheckRequiredAndValid($"{prefix}Name", Name);

            if (Description != null)
            {
                // Description gets its length limit but is not checked here.
                Description.MaxTextLength = Accolade.MaxDescriptionLength;
            }

            // A fresh GUID is assigned only when Id is missing and validation found no errors, so
            // an invalid category stays without an id.
            if (Validator.IsNullOrEmpty(Id) && !result.IsError())
            {
                Id = Guid.NewGuid().ToString();
            }
            
            return result;
        }
    }
}

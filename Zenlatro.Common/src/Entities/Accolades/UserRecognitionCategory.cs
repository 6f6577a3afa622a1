/*
 * Projects a recognition category into a user view, with the name and description resolved to one
 * language.
 */
namespace Zenlatro.Common.Entities.Accolades
{
    public class UserRecognitionCategory
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Icon Image { get; set; }
        public string Description { get; set; }
        public bool HasRecognitions { get; set; } = false;
        public bool HasActiveRecognitions { get; set; } = false;

        public UserRecognitionCategory() { }

        public UserRecognitionCategory(RecognitionCategory src, LanguagePreference lang)
        {
            Id = src.Id;
            // Missing translations are handled by Accolade.GetTranslatedText with the same
            // language preference.
            Name = Accolade.GetTranslatedText(src.Name, lang);
            Description = Accolade.GetTranslatedText(src.Description, lang);
            Image = src.Image;
            HasRecognitions = src.HasRecognitions;
            HasActiveRecognitions = src.HasActiveRecognitions;
        }
    }
}

/*
 * Projects an accolade into a user-facing view, resolving its name, description and URL for one
 * language preference.
 */
namespace Zenlatro.Common.Entities.Accolades
{
    public class UserAccolade
    {
        public UserAccolade() { }

        public UserAccolade(Accolade accolade, LanguagePreference lang)
        {
            Id = accolade.Id;
            Type = accolade.Type;
            // Name and Description become plain strings for the chosen language instead of
            // translation sets.
            Name = Accolade.GetTranslatedText(accolade.Name, lang);
            Description = Accolade.GetTranslatedText(accolade.Description, lang);
            Image = accolade.Image;
            IsActive = accolade.IsActive;
            Url = accolade.BuildUrl(lang);
        }

        public string Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public Icon Image { get; set; }
        public bool IsActive { get; set; }
    }
}

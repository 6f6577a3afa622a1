/*
 * Adds the recognition's category id to the user-facing accolade view.
 */
namespace Zenlatro.Common.Entities.Accolades
{
    public class UserRecognition : UserAccolade
    {
        public UserRecognition() { }
        public UserRecognition(Recognition r, LanguagePreference lang) : base(r, lang)
        {
            CategoryId = r.CategoryId;
        }

        public string CategoryId { get; set; }
    }
}

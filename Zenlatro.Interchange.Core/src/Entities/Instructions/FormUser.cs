/*
 * A user as forms see them: login name, display title, numeric id and email.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    public class FormUser
    {
        public string LoginName { get; set; }
        public string Title { get; set; }
        public int Id { get; set; }
        public string Email { get; set; }
    }
}

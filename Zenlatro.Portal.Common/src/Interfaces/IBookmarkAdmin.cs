/*
 * Bookmark links kept per type string, plus persona settings; DeleteBookmarks and
 * DeletePersonaSettings are synchronous while the rest return tasks.
 */
using Zenlatro.Portal.Common.Entities.PeopleSync;

namespace Zenlatro.Portal.Common.Interfaces;

public interface IBookmarkAdmin
{
    Task<string> GetBookmark(string type);

    Task SetBookmark(string type, string link);

    Task SaveQueueBookmark();

    void DeleteBookmarks();

    Task<PersonaFileDetails> GetPersonaSettings(string persona);
    Task SetPersonaSettings(PersonaFileDetails personaFileDetails);
    Task SetPersonaUserUpdate();
    void DeletePersonaSettings(string persona);
}

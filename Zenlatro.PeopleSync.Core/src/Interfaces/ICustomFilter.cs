/*
 * Filters user and group items as untyped objects and returns an object for each.
 */
namespace Zenlatro.PeopleSync.Core.Interfaces;

public interface ICustomFilter
{
    object UserFilter(object item);
    object GroupFilter(object item);
}

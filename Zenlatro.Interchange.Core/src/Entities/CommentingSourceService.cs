/*
 * Wraps a Collaboration.Comment repository passed to the constructor and exposed through the
 * settable Service property.
 */
using Zenlatro.Common.Interfaces.Repository;

namespace Zenlatro.Interchange.Core.Entities
{
    public class CommentingSourceService
    {
        public CommentingSourceService(IRepository<Collaboration.Comment> service)
        {
            Service = service;
        }

        public IRepository<Collaboration.Comment> Service { get; set; }
    }
}

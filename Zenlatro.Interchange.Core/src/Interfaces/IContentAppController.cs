/*
 * Lets a controller expose and receive the content app it serves.
 */
namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IContentAppController
    {
        IContentApp ContentApp { get; set; }
    }
}

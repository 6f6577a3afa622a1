// Stand-in for Nustache.Core (not served): Render.StringToString, handed on to Stubble.Core's mustache renderer.
using Stubble.Core.Builders;

namespace Nustache.Core
{
    public static class Render
    {
        static readonly Stubble.Core.StubbleVisitorRenderer renderer = new StubbleBuilder().Build();

        public static string StringToString(string template, object data)
        {
            return renderer.Render(template ?? "", data);
        }
    }
}

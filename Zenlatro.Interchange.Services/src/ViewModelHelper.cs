/*
 * Renders the template once in the constructor with Nustache, so changing Data or Template
 * afterwards does not update RawHtml.
 */
using Nustache.Core;

namespace Zenlatro.Interchange.Services
{
    public class ViewModelHelper<T>
    {
        public ViewModelHelper(T data, string template)
        {
            Data = data;
            Template = template;
            RawHtml = Render.StringToString(Template, Data);
        }

        public T Data { get; set; }

        public string Template { get; set; }

        public string RawHtml { get; }
    }
}

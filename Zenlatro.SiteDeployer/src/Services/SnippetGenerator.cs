using System.Security;

namespace Zenlatro.SiteDeployer.Services
{
    /// <summary>
    /// Builds the web part XML that puts HTML on a classic page through a Content Editor web part.
    /// </summary>
    public class SnippetGenerator
    {
        private readonly string _frameType;
        private readonly bool _allowEdit;

        /// <summary>
        /// frameType is the web part chrome ("None" when empty); allowEdit lets users edit the part.
        /// The definition folder itself is not read.
        /// </summary>
        public SnippetGenerator(string assetDirectory, string environmentPath, string frameType, bool allowEdit)
        {
            _frameType = string.IsNullOrEmpty(frameType) ? "None" : frameType;
            _allowEdit = allowEdit;
        }

        public string WrapInContentEditor(string html, string title)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                   "<WebPart xmlns=\"http://schemas.microsoft.com/WebPart/v2\">" +
                   "<Title>" + SecurityElement.Escape(title) + "</Title>" +
                   "<FrameType>" + _frameType + "</FrameType>" +
                   "<AllowEdit>" + _allowEdit.ToString().ToLower() + "</AllowEdit>" +
                   "<Assembly>Microsoft.SharePoint, Version=16.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c</Assembly>" +
                   "<TypeName>Microsoft.SharePoint.WebPartPages.ContentEditorWebPart</TypeName>" +
                   "<Content xmlns=\"http://schemas.microsoft.com/WebPart/v2/ContentEditor\"><![CDATA[" + html + "]]></Content>" +
                   "</WebPart>";
        }
    }
}

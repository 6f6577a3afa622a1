namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    /// <summary>
    /// Internal, so callers outside this assembly cannot use these modes.
    /// </summary>
    internal enum RichTextMode
    {
        /// <summary>
        /// Sets the control to compatible mode (converts all rich text fields into themed HTML for SharePoint IT Edition),
        ///     allowing hyperlinks, images, bold, italic, underline, and lists.
        /// </summary>
        Compatible,
        /// <summary>
        /// Sets the control to full HTML mode (for example, for SharePoint 2003 and for SharePoint BPOS pages and Sites list fields),
        ///     enabling source code view and most WYSIWYG editing features, including hyperlinks, images, bold,
        ///     italic, lists, fonts, styles, tables and spell check. Potentially unsafe markup such as JavaScript
        ///     can be included in field values.
        /// </summary>
        FullHtml,
        /// <summary>
        /// Sets the control to HTML encoded XML mode (plain, for example, SharePoint Online Site Pages), enabling source code view
        ///     and editing features, including hyperlinks, images, fonts, styles, and spell check; tables and lists
        ///     might be modified to render as expected.
        /// </summary>
        HtmlAsXml,
        /// <summary>
        /// Sets the control to full HTML mode (for example, for SharePoint 2003 and for SharePoint BPOS pages and Sites list fields),
        ///     enabling source code view and most WYSIWYG editing features, including hyperlinks, images, tables,
        ///     bold, italic, lists, fonts, styles, and spell check. Potentially unsafe markup such as JavaScript
        ///     is removed from field values.
        /// </summary>
        ThemeHtml
    }
}

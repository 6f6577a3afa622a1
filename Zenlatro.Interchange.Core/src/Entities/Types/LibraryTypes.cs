/*
 * Library kinds whose values are list template numbers and whose Description attributes hold
 * display names; values are not in declaration order, so PictureLibrary (109) sorts before
 * FormLibrary (115).
 */
using System.ComponentModel;

namespace Zenlatro.Interchange.Core.Entities.Types
{
    /// <summary>
    /// Enum to contain the list template types of library
    /// </summary>
    public enum LibraryTypes
    {
        [Description("Document Library")]
        DocumentLibrary = 101,
        [Description("Form Library")]
        FormLibrary = 115,
        [Description("Wiki Pages Library")]
        WikiPageLibrary = 119,
        [Description("Picture Library")]
        PictureLibrary = 109,
        [Description("Asset Library")]
        AssetLibrary = 851,
        [Description("Pages Library")]
        PagesLibrary = 850
    }
}

/*
 * Search text, and whether DataTables asks for it as a regular expression.
 */
namespace Zenlatro.Portal.Common.DataTable;

public class DTSearch
{
    public string Value { get; set; }

    public bool Regex { get; set; }
}

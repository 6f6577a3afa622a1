/*
 * One column entry of a DataTables request: its data key, name, search and sort flags, and its own
 * column search.
 */
namespace Zenlatro.Portal.Common.DataTable;

public class DTColumn
{
    public string Data { get; set; }

    public string Name { get; set; }

    public bool Searchable { get; set; }

    public bool Orderable { get; set; }

    public DTSearch Search { get; set; }
}

/*
 * Binds a DataTables server-side request: draw counter, columns, sort entries, paging window and
 * global search.
 */
namespace Zenlatro.Portal.Common.DataTable;

public class DTParameters
{
    public int Draw { get; set; }

    public DTColumn[] Columns { get; set; }

    public DTOrder[] Order { get; set; }

    public int Start { get; set; }

    public int Length { get; set; }

    public DTSearch Search { get; set; }

    /// <summary>
    /// Builds a sort clause from the first order entry only: the Data of the column it indexes,
    /// plus " DESC" when descending. For example, column 2 with Data "name" gives "name DESC" or
    /// just "name". Null when Columns or Order is missing or Order is empty.
    /// </summary>
    public string SortOrder
    {
        get
        {
            return Columns is null || Order == null || Order.Length <= 0
                ? null
                : Columns[Order[0].Column].Data + (Order[0].Dir == DTOrderDir.DESC ? " " + Order[0].Dir.ToString() : string.Empty);
        }
    }
}

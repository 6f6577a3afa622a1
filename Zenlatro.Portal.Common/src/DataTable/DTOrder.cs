/*
 * Sort entry of a DataTables request: Column indexes DTParameters.Columns, and Dir gives ascending
 * or descending.
 */
namespace Zenlatro.Portal.Common.DataTable;

public enum DTOrderDir
{
    ASC,
    DESC
}

public class DTOrder
{
    public int Column { get; set; }

    public DTOrderDir Dir { get; set; }
}

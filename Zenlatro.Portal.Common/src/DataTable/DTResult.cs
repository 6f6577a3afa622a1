/*
 * DataTables response whose lowercase names match the fields the plugin reads; draw pairs with
 * DTParameters.Draw.
 */
using System.Collections.Generic;

namespace Zenlatro.Portal.Common.DataTable;

public class DTResult<T>
{
    public int draw { get; set; }

    public int recordsTotal { get; set; }

    public int recordsFiltered { get; set; }

    public List<T> data { get; set; }
}

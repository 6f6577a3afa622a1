/*
 * Base for row models that carry DataTables' special row id, class and data properties; each
 * returns null unless a subclass overrides it.
 */
namespace Zenlatro.Portal.Common.DataTable;

public abstract class DTRow
{
    public virtual string DT_RowId
    {
        get
        {
            return null;
        }
    }

    public virtual string DT_RowClass
    {
        get
        {
            return null;
        }
    }

    public virtual object DT_RowData
    {
        get
        {
            return null;
        }
    }
}

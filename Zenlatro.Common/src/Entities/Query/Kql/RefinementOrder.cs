namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// Each member's sort direction is given beside it.
    /// </summary>
    internal enum RefinementOrder
    {
        Frequency, //Frequency	Descending
        Count, //Count Descending
        Label //Label Ascending
    }
}

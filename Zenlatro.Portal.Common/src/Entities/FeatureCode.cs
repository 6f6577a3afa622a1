/*
 * Pairs a feature name with its code; both may be null.
 */
namespace Zenlatro.Portal.Common.Entities;
public class FeatureCode
{
    public string? Feature { get; set; }
    public string? Code { get; set; }
}

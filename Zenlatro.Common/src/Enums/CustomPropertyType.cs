/*
 * Custom property kinds with explicit values 1 to 13, so zero matches no member.
 */
namespace Zenlatro.Common.Enums
{
    public enum CustomPropertyType
    {
        Choice = 1,
        Text = 2,
        Memo = 3,
        Number = 4,
        Money = 5,
        Date = 6,
        DateTime = 7,
        Time = 8,
        File = 9,
        Hidden = 10,
        User = 11,
        EmbeddedImage = 12,
        Score = 13
    }
}

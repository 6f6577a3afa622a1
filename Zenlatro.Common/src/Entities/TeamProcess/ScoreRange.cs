/*
 * Defines a numeric score band with a translatable label and display colors, used to label scored
 * workflows. Ranges order by FromScore alone, and a list of them converts to multilingual valid
 * values keyed by RangeId. Validation checks the bounds and label, fills blank colors with
 * defaults and rejects a text color equal to the background. DefaultScoreRange spans 0 to 100 with
 * an EnUS "Score" label.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// A set of <c>ScoreRange</c> objects is normally used to assign
    /// labels to numerically scored workflows.
    /// </summary>
    public class ScoreRange : IValidatable, System.IComparable<ScoreRange>
    {
        /// <summary>
        /// Default range that spans from 0 to 100 for workflows that track/display scores.
        /// This range will be used when <c>ProcessMetadata.ScoreRanges</c> is empty/null.
        /// </summary>
        public static readonly ScoreRange DefaultScoreRange = new ScoreRange()
        {
            FromScore = 0,
            ToScore = 100,
            Label = new TextTranslations() { 
            Translations = new Dictionary<int, MultilingualText>() { { Constants.EnUS, new MultilingualText(Constants.EnUS, "Score") } } }
        };

        public ScoreRange()
        {
        }

        public int FromScore { get; set; }
        /// <summary>
        /// The default of 1 lets a freshly built range (0 to 1) pass the bound check in Validate.
        /// </summary>
        public int ToScore { get; set; } = 1;
        /// <summary>
        /// Formed from both bounds, so FromScore 10 and ToScore 20 give "10-20"; this is the Value
        /// used in ToMultilingualValidValues.
        /// </summary>
        public string RangeId => $"{FromScore}-{ToScore}";

        /// <summary>
        /// Display label for range
        /// </summary>
        public TextTranslations Label { get; set; }

        public string BackgroundColor { get; set; } = "White";

        public string Color { get; set; } = "Black";

        #region IComparable implementation

        /// <summary>
        /// Only FromScore is compared, so two ranges starting at the same score compare equal
        /// whatever their ToScore. A null argument sorts before this instance.
        /// </summary>
        public int CompareTo(ScoreRange other)
        {
            if (other == null || other.FromScore < FromScore)
            {
                return 1;
            }
            else if (other.FromScore == FromScore)
            {
                return 0;
            }
            return -1;
        }

        #endregion IComparable implementation

        #region IValidatable implementation

        /// <summary>
        /// Validate the properties of this object.
        /// </summary>
        /// <param name="prefix">optional prefix</param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            var ret = new ValidationResponse();
            // FromScore equal to ToScore passes this check.
            ret.CheckIsTrue(FromScore <= ToScore, $"{prefix}FromScore", $"must be less than ToScore ({ToScore})");
            ret.CheckRequiredAndValid($"{prefix}Label", Label);
            // Validate changes the object: blank colors are reset to defaults before the contrast
            // check. A blank Color with BackgroundColor "Black" therefore becomes "Black" and
            // fails.
            if (string.IsNullOrEmpty(Color))
            {
                Color = "Black";
            }
            if (string.IsNullOrEmpty(BackgroundColor))
            {
                BackgroundColor = "White";
            }

            // String equality here is ordinal and case-sensitive, so "black" against "Black"
            // passes.
            ret.CheckIsFalse(Color == BackgroundColor, $"{prefix}Color", $"can not match background color");
            return ret;
        }

        #endregion IValidatable implementation

        /// <summary>
        /// Null or empty input yields an empty list rather than null, and the output keeps the
        /// input order.
        /// </summary>
        public static List<MultilingualValidValue> ToMultilingualValidValues(List<ScoreRange> scoreRanges)
        {
            var ret = new List<MultilingualValidValue>();
            if (scoreRanges.IsNullOrEmpty())
                return ret;

            foreach (ScoreRange range in scoreRanges)
            {
                ret.Add(new MultilingualValidValue()
                {
                    Value = range.RangeId,
                    Translations = range.Label
                });
            }
            return ret;
        }
    }
}

/*
 * Describes a process definition: its identity, type, localized name and description, activity
 * flags, roles, and how its workflow, property and score data feed reports. Validate checks the id
 * and type, and quietly resets unknown report usage values to None. AssertValidScoreRanges throws
 * on failure; it sorts the score ranges and requires them to run contiguously from 0.
 * GetRangeForScore relies on that ascending, gap-free order to pick the band for a score.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessMetadataBase : IValidatable
    {
        public string Id { get; set; }
        public ProcessType ProcessType { get; set; }
        public TextTranslations MultilingualName { get; set; }
        public TextTranslations MultilingualDescription { get; set; }
        public bool IsActive { get; set; }
        public bool HasEverBeenActive { get; set; }
        public string StartRoleId { get; set; }
        public ISet<string> RoleIds { get; set; }
        public ReportUsage WorkflowReportUsage { get; set; }
        public ReportUsage PropertyReportUsage { get; set; }
        public ReportUsage ScoreReportUsage { get; set; }
        public List<ScoreRange> ScoreRanges { get; set; }
        public ReportUsage PropertyValuesReportUsage { get; set; } = ReportUsage.None;
        public IdName Scope { get; set; }

        public ProcessMetadataBase()
        {
        }

        /// <summary>
        /// Copies values from source field by field; RoleIds ends up shared with source rather than
        /// cloned.
        /// </summary>
        public ProcessMetadataBase(ProcessMetadataBase source)
        {
            Id = source.Id;
            ProcessType = source.ProcessType;
            MultilingualName = source.MultilingualName;
            MultilingualDescription = source.MultilingualDescription;
            IsActive = source.IsActive;
            HasEverBeenActive = source.HasEverBeenActive;
            StartRoleId = source.StartRoleId;
            RoleIds = source.RoleIds;
            PropertyReportUsage = source.PropertyReportUsage;
            PropertyValuesReportUsage = source.PropertyValuesReportUsage;
            WorkflowReportUsage = source.WorkflowReportUsage;
            ScoreReportUsage = source.ScoreReportUsage;
            Scope = source.Scope;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            // The Id is upper-cased only when the word check passes, so an invalid Id is left as
            // given and reported in the response.
            if (response.CheckIsWord(prefix + "Id", Id, 60))
                Id = Id.ToUpper();
            response.CheckIsTrue(TeamProcessUtils.IsProcessTypeValid(ProcessType), prefix + "ProcessType", $"{ProcessType} is not a supported ProcessType");
            // An undefined ReportUsage value, such as an out-of-range number, is not treated as an
            // error; each of the four usages is silently reset to None.
            if (!Enum.IsDefined(typeof(ReportUsage), WorkflowReportUsage))
                WorkflowReportUsage = ReportUsage.None;
            if (!Enum.IsDefined(typeof(ReportUsage), PropertyReportUsage))
                PropertyReportUsage = ReportUsage.None;
            if (!Enum.IsDefined(typeof(ReportUsage), PropertyValuesReportUsage))
                PropertyValuesReportUsage = ReportUsage.None;
            if (!Enum.IsDefined(typeof(ReportUsage), ScoreReportUsage))
                ScoreReportUsage = ReportUsage.None;
            return response;
        }

        /// <summary>
        /// Finds the applicable range that is compatible for the given {@link ProcessInstance}'s score
        /// </summary>
        /// <param name="score"></param>
        /// <returns></returns>
        public ScoreRange GetRangeForScore(int score)
        {
            // A null or empty list yields the shared default range.
            if (Validator.IsNullOrEmpty(ScoreRanges))
                return ScoreRange.DefaultScoreRange;

            ScoreRange cur = null;
            // Walks the ranges in ascending order. Example with ranges 0-49 and 50-100: score 60
            // matches 50-100. Score -5 meets 0-49 first, where FromScore exceeds the score and cur
            // is null, so 0-49 is returned. Score 120 falls through the loop and the last range,
            // 50-100, is returned.
            foreach (ScoreRange range in ScoreRanges)
            {
                if (range.FromScore <= score && score <= range.ToScore)
                    return range;
                // A score that falls between two ranges gets the range before it, or the first
                // range when it lies below all of them.
                if (range.FromScore > score)
                    return cur ?? range;
                cur = range;
            }

            return cur;
        }

        /// <summary>
        /// Ensure the ranges are sorted and that no ranges overlap and no ranges leave a gap
        /// Throw a validation exception on ranges if validation fails
        /// </summary>
        public void AssertValidScoreRanges()
        {
            // When scores are not reported, the ranges are discarded rather than validated.
            if (ScoreReportUsage == ReportUsage.None)
            {
                ScoreRanges = null;
                return;
            }

            Validator.AssertNotEmpty("ScoreRanges", ScoreRanges);
            ScoreRanges.Sort();
            // Starting at -1 forces the first sorted range to begin at 0. Example: 0-49 then
            // 50-100 passes; 0-49 then 49-100 fails with previous ToScore 49, next FromScore 49.
            int cur = -1;
            foreach (ScoreRange range in ScoreRanges)
            {
                Validator.AssertNotNullAndValid("ScoreRange", range);
                Validator.AssertIsTrue(range.FromScore == cur + 1, "FromScore", $"ranges cannot overlap or leave gaps - previous ToScore {cur}, next FromScore {range.FromScore}");
                cur = range.ToScore;
            }
        }
    }
}

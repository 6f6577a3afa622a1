/*
 * Holds a process definition and normalizes it during Validate. Validate checks the due date and
 * notifications, sorts each property into a kind, counts file, image and score properties, sums
 * MaxScore from scored choice properties, switches off report usages that have nothing to graph,
 * and drops report titles for the reports it switched off. Once no error has been recorded, it
 * also rebuilds or removes the score range property. Because Validate changes MaxScore,
 * AllowSubmitterToReview, the time-to-live values, Properties and ReportTitles, it should run
 * before those values are relied on. Update copies editable settings from another definition, but
 * only into an inactive process with the same Id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.TeamProcess;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess;

/// <summary>
/// Defines a "process": its properties, due date, owners, notifications and reports.
/// Central to the Team Process microservice
/// </summary>
public class ProcessMetadata : ProcessMetadataBase, IValidatable
{
    /// <summary>
    /// Upper limit on properties of type File or EmbeddedImage; Validate records an error when it
    /// counts more than this.
    /// </summary>
    public const int MaxFileBasedProperties = 4;
    public const string PropIdQuestion = "QUESTION";

    /// <summary>
    /// A single static instance is shared by every caller, built from PropIdQuestion with
    /// PropertyUsage "R".
    /// </summary>
    public static ProcessTaskProperty QuestionTaskProperty = new ProcessTaskProperty(PropIdQuestion)
    {
        PropertyUsage = "R"
    };

    public bool SkipOpenReviewsOnRejection { get; set; } = false;
    public bool AllowSubmitterToReview { get; set; } = true;

    /// <summary>
    /// Validate stores -1 here whenever the given value is zero or negative, and keeps positive
    /// values as given; ClosedTimeToLive follows the same rule.
    /// </summary>
    public long OpenTimeToLive { get; set; } = -1L;

    public long ClosedTimeToLive { get; set; } = -1L;

    public ProcessMetadata() { }
    public ProcessMetadata(ProcessMetadataBase source) : base(source) { }

    public Dictionary<string, MultilingualCustomProperty>? Properties { get; set; }

    public ProcessDueDate? DueDate { get; set; }

    public ISet<UserBase>? Owners { get; set; }

    public bool UseAnonymousSubmission { get; set; }

    public bool AddOwnersToFollowers { get; set; }

    public ProcessTaskNotification? TaskOpenNotification { get; set; }

    public ProcessTaskNotification? TaskAssignedNotification { get; set; }

    public ProcessTaskNotification? TaskCompletedNotification { get; set; }

    public ProcessTaskNotification? TaskDueNotification { get; set; }

    public ProcessInstanceNotification? ClosedNotification { get; set; }

    public ushort RecurrentWaitDays { get; set; } = 0;

    /// <summary>
    /// The setter is private, so only Validate sets this value; JsonProperty lets Newtonsoft.Json
    /// write it through the private setter when deserializing.
    /// </summary>
    [JsonProperty]
    public int MaxScore { get; private set; } = 0;

    public Dictionary<string, TextTranslations>? ReportTitles { get; set; }

    public PunchClockEntry? LastModified { get; set; }

    public ValidationResponse Validate(string prefix = "")
    {
        ValidationResponse vr = new ValidationResponse();
        vr.CheckValid(prefix + nameof(DueDate), DueDate);

        // Anonymous submission always forces AllowSubmitterToReview off, whatever value was
        // supplied.
        if (UseAnonymousSubmission) AllowSubmitterToReview = false;
        var hasScore = false;
        var hasPropertyUsage = false;
        var hasPropertyValues = false;
        // Reset before summing so that repeated Validate calls do not add up; for example, two
        // scored choice properties with MaxScore 5 and 3 give 8.
        MaxScore = 0;
        var numFileBasedPropertyTypes = 0;
        var numScoreProperties = 0;
        MultilingualCustomProperty? scoreRange = null;
        if (!Properties.IsNullOrEmpty())
        {
            // Valid-value properties are checked first. Among them, SCORE$RANGE is set aside, and
            // names without "$" count as property values and, if scored, toward MaxScore; other
            // "$" names count as nothing. Otherwise File or EmbeddedImage are counted, a Score
            // type or the key "SCORE$" must be named SCORE$, and anything else counts as property
            // usage.
            foreach (var x in Properties!)
            {
                vr.CheckRequiredAndValid(prefix + "Property", x.Value);
                if (x.Value.UsesValidValues)
                {
                    if (x.Value.Name.Equals("SCORE$RANGE"))
                    {
                        scoreRange = x.Value;
                    }
                    else if (!x.Value.Name.Contains("$"))
                    {
                        hasPropertyValues = true;
                        if (x.Value.UsesScore)
                        {
                            hasScore = true;
                            MaxScore += x.Value.MaxScore;
                        }
                    }
                }
                else if (x.Value.PropertyType == CustomPropertyType.File || x.Value.PropertyType == CustomPropertyType.EmbeddedImage)
                {
                    numFileBasedPropertyTypes++;
                }
                else if (x.Value.PropertyType == CustomPropertyType.Score || x.Key.Equals("SCORE$"))
                {
                    vr.CheckIsTrue(x.Value.Name.Equals("SCORE$"),
                        x.Key, "score property must be named SCORE$");
                    numScoreProperties++;
                }
                else
                {
                    hasPropertyUsage = true;
                }

                // IsRequired is cleared on every property, after that property has already been
                // checked at its incoming setting.
                x.Value.IsRequired = false;
            }
        }
        else
        {
            // After this branch, Properties is never null.
            Properties = new Dictionary<string, MultilingualCustomProperty>();
        }

        vr.CheckIsTrue(numFileBasedPropertyTypes <= MaxFileBasedProperties, "File/Image Property",
            $"No more than {MaxFileBasedProperties} file and image properties can be used in a process.");
        // A score property is allowed only when there is exactly one and at least one choice
        // property uses scoring; for example, one SCORE$ property with no scored choice gives an
        // error.
        vr.CheckIsTrue(numScoreProperties == 0 || (numScoreProperties == 1 && hasScore),
            "Score Property", $"1 score property can be used in a process where choice property scoring has been configured.");

        vr.CheckValid(prefix + nameof(TaskOpenNotification), TaskOpenNotification);
        vr.CheckValid(prefix + nameof(TaskAssignedNotification), TaskAssignedNotification);
        vr.CheckValid(prefix + nameof(TaskCompletedNotification), TaskCompletedNotification);
        vr.CheckValid(prefix + nameof(TaskDueNotification), TaskDueNotification);
        vr.CheckValid(prefix + nameof(ClosedNotification), ClosedNotification);

        // The form !(x > 0) catches both zero and negative values.
        if (!(OpenTimeToLive > 0)) OpenTimeToLive = -1L;
        if (!(ClosedTimeToLive > 0)) ClosedTimeToLive = -1L;

        // turn off Report Graphs for Scores and/or Properties if no setups were made that generate
        // that graphs
        if (!hasScore) ScoreReportUsage = ReportUsage.None;

        // The pairing is crossed: choice values (hasPropertyValues) govern PropertyReportUsage,
        // while plain properties (hasPropertyUsage) govern PropertyValuesReportUsage.
        if (!hasPropertyValues) PropertyReportUsage = ReportUsage.None;

        if (!hasPropertyUsage) PropertyValuesReportUsage = ReportUsage.None;

        // Base validation runs after the report usages above have been reduced.
        vr.AddValidationResult(base.Validate(prefix));

        // if we found score or property usages (only certain property usages are graphed)
        // remove those report titles
        if (ReportTitles != null)
        {
            // Keys are collected first, because removing entries from a Dictionary while
            // enumerating it throws InvalidOperationException.
            List<string> rtForRemoval = new List<string>();
            foreach (var x in ReportTitles)
            {
                // Each known key is tied to one usage flag, and WorkflowReportUsage governs three
                // keys; any key not listed is always kept.
                switch (x.Key)
                {
                    case "PCVUR":
                        if (PropertyReportUsage == ReportUsage.None) rtForRemoval.Add(x.Key);
                        break;
                    case "PCSR":
                        if (ScoreReportUsage == ReportUsage.None) rtForRemoval.Add(x.Key);
                        break;
                    case "PPVR":
                        if (PropertyValuesReportUsage == ReportUsage.None) rtForRemoval.Add(x.Key);
                        break;
                    case "PAWPR":
                    case "PWPR":
                    case "PRWPR":
                        if (WorkflowReportUsage == ReportUsage.None) rtForRemoval.Add(x.Key);
                        break;
                }
            }

            if (rtForRemoval.Count > 0)
            {
                // When every entry is marked for removal, ReportTitles becomes null rather than an
                // empty dictionary.
                if (rtForRemoval.Count >= ReportTitles.Count) ReportTitles = null;
                else rtForRemoval.ForEach(rt => ReportTitles.Remove(rt));
            }
        }

        // must be at the end of validation
        if (!vr.IsError())
        {
            // legacy score range fix up -- make sure that any score range choice property has
            // any custom score ranges reflected in its choice values
            if (scoreRange != null)
            {
                // This step runs only when no error has been recorded, including errors from
                // base.Validate; that is why it must stay last.
                if (numScoreProperties != 1 || ScoreRanges.IsNullOrEmpty())
                {
                    // Removes the entry whose key equals the property's name.
                    Properties!.Remove(scoreRange.Name);
                }
                else
                {
                    scoreRange.PropertyType = CustomPropertyType.Choice;
                    // Requires exactly one score property and a non-empty ScoreRanges; the choice
                    // values are then rebuilt from ScoreRanges.
                    scoreRange.ValidValues = ScoreRange.ToMultilingualValidValues(ScoreRanges);
                }
            }
        }

        return vr;
    }

    /// <summary>
    /// Preconditions: this instance must not be active, and the Ids must match. Collections and
    /// notifications are assigned by reference, so they are shared with newP afterwards. MaxScore
    /// and LastModified are not copied, so MaxScore keeps its old value until Validate runs again.
    /// </summary>
    public void Update(ProcessMetadata newP)
    {
        Validator.AssertIsTrue(!IsActive, nameof(IsActive), "Active processes can not be updated");
        Validator.AssertIsTrue(Id == newP.Id, nameof(Id), "Id can't be updated");
        
        MultilingualName = newP.MultilingualName;
        MultilingualDescription = newP.MultilingualDescription;

        Properties = newP.Properties;
        DueDate = newP.DueDate;
        Owners = newP.Owners;
        OpenTimeToLive = newP.OpenTimeToLive;
        ClosedTimeToLive = newP.ClosedTimeToLive;
        TaskOpenNotification = newP.TaskOpenNotification;
        TaskAssignedNotification = newP.TaskAssignedNotification;
        TaskDueNotification = newP.TaskDueNotification;
        TaskCompletedNotification = newP.TaskCompletedNotification;
        ClosedNotification = newP.ClosedNotification;
        RecurrentWaitDays = newP.RecurrentWaitDays;
        WorkflowReportUsage = newP.WorkflowReportUsage;
        PropertyReportUsage = newP.PropertyReportUsage;
        PropertyValuesReportUsage = newP.PropertyValuesReportUsage;
        ScoreReportUsage = newP.ScoreReportUsage;
        ScoreRanges = newP.ScoreRanges;
        ReportTitles = newP.ReportTitles;
        UseAnonymousSubmission = newP.UseAnonymousSubmission;
        AddOwnersToFollowers = newP.AddOwnersToFollowers;
        Scope = newP.Scope;
        SkipOpenReviewsOnRejection = newP.SkipOpenReviewsOnRejection;
        AllowSubmitterToReview = newP.AllowSubmitterToReview;
    }

    /// <summary>
    /// Compares each owner's Id with ordinal, case-sensitive string equality; returns false for
    /// null or empty owners or userId.
    /// </summary>
    public bool IsOwner(string userId)
    {
        if (Owners.IsNullOrEmpty() || userId.IsNullOrEmpty()) return false;
        foreach (var o in Owners!)
        {
            if (o.Id == userId) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true at the first Choice property; after Validate, the score range property may
    /// itself have become Choice.
    /// </summary>
    public bool HasChoiceProperties()
    {
        if (Properties.IsNullOrEmpty()) return false;
        foreach (var p in Properties!.Values)
        {
            if (p.PropertyType == CustomPropertyType.Choice) return true;
        }

        return false;
    }
}

/*
 * Produces a user-facing, single-language summary of a process definition. The name and
 * description are translated, while identity, active flag, roles and report usage are copied.
 */
using Zenlatro.Common.Enums.TeamProcess;
using System.Collections.Generic;


namespace Zenlatro.Common.Entities.TeamProcess
{
    public class UserProcessMetadataBase
    {
        public string Id { get; set; }
        public ProcessType ProcessType { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public string StartRoleId { get; set; }
        public ISet<string> RoleIds { get; set; }
        public ReportUsage PropertyValuesReportUsage { get; set; } = ReportUsage.None;
        public ReportUsage WorkflowReportUsage { get; set; }
        public ReportUsage PropertyReportUsage { get; set; }
        public ReportUsage ScoreReportUsage { get; set; }

        public UserProcessMetadataBase()
        {
        }

        public UserProcessMetadataBase(ProcessMetadataBase source, int langId, int fallbackLangId)
        {
            Id = source.Id;
            ProcessType = source.ProcessType;
            // Unknown is used when MultilingualName is null or its translation returns null;
            // otherwise the process id is passed to GetTranslatedText as an extra argument.
            Name = source.MultilingualName?.GetTranslatedText(langId, fallbackLangId, source.Id) ?? "Unknown";
            // Runs after Name is set, because the resolved name is passed in; a missing
            // description becomes an empty string.
            Description = source.MultilingualDescription?.GetTranslatedText(langId, fallbackLangId, Name) ?? "";
            IsActive = source.IsActive;
            StartRoleId = source.StartRoleId;
            RoleIds = source.RoleIds;
            WorkflowReportUsage = source.WorkflowReportUsage;
            PropertyReportUsage = source.PropertyReportUsage;
            PropertyValuesReportUsage = source.PropertyValuesReportUsage;
            ScoreReportUsage = source.ScoreReportUsage;
        }
    }
}

/*
 * Flattens a process instance into a plain export record with public setters. It keeps identity,
 * process type, site, dates and status, and reduces the creator to a single string.
 */
using Zenlatro.Common.Enums.TeamProcess;

using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessInstanceExport
    {
        public ProcessInstanceExport()
        {
        }

        public ProcessInstanceExport(ProcessInstanceBase pi)
        {
            this.ClosedDate = pi.ClosedDate;
            // Both arguments go through ?., so a null CreatedBy yields two nulls instead of an
            // exception; UserPrincipalName is passed first, Name second.
            this.CreatedBy = Rest.Validator.Nvl(pi.CreatedBy?.UserPrincipalName, pi.CreatedBy?.Name);
            this.CreatedDate = pi.CreatedDate;
            this.CurrentSiteIdWebId = pi.CurrentSiteIdWebId;
            this.DueDate = pi.DueDate;
            this.Id = pi.Id;
            this.ProcessId = pi.ProcessId;
            this.ProcessType = pi.ProcessType;
            this.Status = pi.Status;
        }

        public string Id { get; set; }
        public string ProcessId { get; set; }

        public ProcessType ProcessType { get; set; }

        public string CurrentSiteIdWebId { get; set; }

        public DateTime CreatedDate { get; set; }

        public string CreatedBy { get; set; }

        public DateTime? ClosedDate { get; set; }
        public DateTime? DueDate { get; set; }

        public ProcessInstanceStatus Status { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null unless a caller assigns it.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        public override string ToString()
        {
            return "ProcessId = " + ProcessId + ", InstanceId = " + Id;
        }
    }
}

/*
 * Holds one employee award. Validate first assigns any missing id, then collects the AwardId and
 * Employee checks into one response, so the object is changed even when validation fails.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Awards
{
    /// <summary>
    /// An award given to an employee. Validate fills in a new GUID id when none is set.
    /// </summary>
    public class EmployeeAward : IValidatable
    {
        public EmployeeAward() { }

        /// <summary>
        /// Shallow copy: the new award shares src's Employee object, so a change made through one
        /// award shows in the other.
        /// </summary>
        public EmployeeAward(EmployeeAward src)
        {
            Id = src.Id;
            AwardId = src.AwardId;
            Employee = src.Employee;
            AwardedDate = src.AwardedDate;
        }

        public string Id { get; set; }

        public string AwardId { get; set; }

        public Employee Employee { get; set; }

        /// <summary>
        /// Each new award is stamped with the UTC time of construction; the copy constructor then
        /// overwrites it with src's date.
        /// </summary>
        public DateTime AwardedDate { get; set; } = DateTime.UtcNow;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            if (Validator.IsNullOrEmpty(Id))
            {
                Id = Guid.NewGuid().ToString();
            }
            vr.CheckRequired(prefix + nameof(AwardId), AwardId);
            vr.CheckRequiredAndValid(prefix + nameof(Employee), Employee);
            return vr;
        }
    }
}

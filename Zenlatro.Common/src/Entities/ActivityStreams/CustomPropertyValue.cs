using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// This is a custom property that is attached to a user stream activity message
    /// The value of the property is not passed in but needs to be one of the valid values when passed in if the
    /// UsesValidValues is set to true. (Use case for different actionable information like: Taxes, Training and Surveys, etc.)
    /// </summary>
    public class CustomPropertyValue : CustomProperty, IValidatable
    {
        /// <summary>
        /// The value of the custom property
        /// </summary>
        public String Value
        {
            get;
            set;
        }

        /// <inheritdoc cref="CustomProperty.Label"/>
        public String Label
        {
            get;
            set;
        }

        /// <inheritdoc cref="CustomProperty.ErrorMessage"/>
        public String ErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// This is the list of the user selected values or the single selected value set with <see cref="Value"/>
        /// where multiple values are separated by a bar "|" character
        /// </summary>
        public ISet<String> SelectedValidValues
        {
            get;
            set;
        }

        /// <inheritdoc cref="CustomProperty.IsReadOnly"/>
        public bool IsReadOnly { get; set; }

        /// <inheritdoc cref="CustomProperty.UploadUrl"/>
        public string UploadUrl { get; set; }

        /// <inheritdoc cref="CustomProperty.DownloadUrl"/>
        public string DownloadUrl { get; set; }

        /// <summary>
        /// The Default score that is be accrued if this metric is created.
        /// </summary>
        public int Score { get; set; } = 0;

        /// <inheritdoc cref="IValidatable.Validate"/>
        public new ValidationResponse Validate(String prefix = "")
        {
            // Base validation first checks the name and type, and may fill DefaultValue before the
            // value is validated.
            ValidationResponse vr = base.Validate(prefix);

            // Validation changes Value: it is replaced by the joined selection or by the default.
            Value = ValidatePropertyValue(vr, prefix, Value, SelectedValidValues);

            return vr;
        }

        /// <inheritdoc cref="SelectedValidValues"/>
        public ISet<String> GetValueAsSet()
        {
            // When there are no selected values this returns a one-item set holding Value, which
            // may be null.
            return !Validator.IsNullOrEmpty(SelectedValidValues) ? SelectedValidValues : new HashSet<string>(1) { this.Value };
        }

    }
}

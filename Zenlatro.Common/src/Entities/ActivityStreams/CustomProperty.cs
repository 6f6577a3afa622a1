using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// Custom Properties are attached to a user stream activity message when passed to the back end
    /// Some examples of when this might be used is for Activities that relate to other systems: Taxes, Training, and Surveys, etc.
    /// </summary>
    public class CustomProperty : IValidatable
    {
        /// <summary>
        /// A constant for a multi-value separator. A bar separated string in the the <see cref="CustomPropertyValue.SelectedValidValues"/> and <see cref="CustomPropertyValue.Value"/> properties.
        /// </summary>
        public static readonly char MultiValueDelimiter = '|';

        /// <summary>
        /// <see cref="MultiValueDelimiter"/>
        /// </summary>
        public static readonly String MultiValueDelimiterString = MultiValueDelimiter.ToString();

        /// <summary>
        /// Unique identifier (free flow text due to backward compatibility)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Brief Description of what this custom property is used for
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Defines the type of the property that is used for validation and UI purposes.
        /// </summary>
        public CustomPropertyType PropertyType { get; set; } = CustomPropertyType.Text;

        /// <summary>
        /// Default Value of the property if none is set
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Can be used to set a range of Valid Values to choose from when specifying a value of the property 
        /// </summary>
        public List<string> ValidValues { get; set; }

        /// <summary>
        /// The amount of selected values that a user may choose (default is 1)
        /// </summary>
        public Byte MaxSelections
        {
            get;
            set;
        } = 1;

        /// <summary>
        /// Determines the HTML Widget that will be used to work with the Custom Processes
        /// </summary>
        public String SelectHtmlType
        {
            get;
            set;
        } = "input";

        /// <summary>
        /// Is the property required to be set
        /// </summary>
        public bool IsRequired { get; set; } = false;

        /// <summary>
        /// Checks to see if we are using a Set of ValidValues for options that are available as opposed to free flow text.
        /// </summary>
        public bool UsesValidValues
        {
            get
            {
                // Valid values apply only to the Choice type when the list is non-empty; any other
                // type ignores ValidValues.
                return CustomPropertyType.Choice == PropertyType && !Validator.IsNullOrEmpty(ValidValues);
            }
        }

        /// <summary>
        /// The Max Score that is be accrued if this metric is created.
        /// </summary>
        public int MaxScore { get; set; } = 0;

        /// <inheritdoc cref="IValidatable.Validate" />
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(Name), Name, false);
            // An undefined enum value, for example a number cast to the type, is reported here.
            vr.CheckIsTrue(Enum.IsDefined(typeof(CustomPropertyType), PropertyType), nameof(PropertyType), 
                string.Format("{0} is an unsupported value", PropertyType));
            //If the value is not supplied but we are using a set of valid options and defaults we'll populate them with it
            if (IsRequired && UsesValidValues && Validator.IsNullOrEmpty(DefaultValue))
            {
                DefaultValue = ValidValues[0];
            }
           
            return vr;
        }

        /// <summary>
        /// Determines if this object is equal to another object
        /// </summary>
        /// <param name="obj">the object to check for equality</param>
        /// <returns>true if this object is equal to the supplied object</returns>
        public override bool Equals(Object obj)
        {
            // A null or a different type gives false.
            if (!(obj is CustomProperty))
            {
                return false;
            }

            return Equals((CustomProperty)obj);
        }

        /// <summary>
        /// Determines if this object is equal to another object
        /// </summary>
        /// <param name="ap">the object to check for equality</param>
        /// <returns>true if this object is equal to the supplied object</returns>
        public bool Equals(CustomProperty ap)
        {
            if (ap == null)
            {
                return false;
            }
            // The different fallbacks mean two properties with null names are never equal.
            return Validator.Nvl(this.Name, "x").Equals(Validator.Nvl(ap.Name, "y"));
        }

        /// <inheritdoc cref="object.GetHashCode" />
        public override int GetHashCode()
        {
            // The hash uses the same name fallback as Equals, so equal names give equal hashes.
            return Validator.Nvl(this.Name, "x").GetHashCode();
        }

        /// <summary>
        /// Validates main attributes for the value of the Custom properties for a user stream activity
        /// </summary>
        /// <param name="vr">Validation Response to add the results to</param>
        /// <param name="prefix">Error message that is displayed in the UI validators that passed in with the value</param>
        /// <param name="value">That object being validated</param>
        /// <param name="selectedValues">The selected set values that are passed in to date</param>
        /// <returns>The value, joined from the selected values when they are valid</returns>
        public String ValidatePropertyValue(ValidationResponse vr, String prefix, String value, ISet<string> selectedValues = null)
        {
            // Free text is checked only for presence when it is required; its content is not
            // checked.
            if (!UsesValidValues)
            {
                if (IsRequired)
                {
                    vr.CheckRequired(prefix, value);
                }
            }
            else
            {
                //At this point there is a valid set of options for this to choose from so we'll take the value set into SelectedValidValues if it is set
                if (!Validator.IsNullOrEmpty(value) && Validator.IsNullOrEmpty(selectedValues))
                {
                    // This new set is local only and never reaches the caller's property.
                    if(selectedValues == null)
                    {
                        selectedValues = new HashSet<string>();
                    }

                    // Splitting on the bar removes duplicates, for example "a|a|b" becomes {a, b}.
                    selectedValues.UnionWith(value.Split(MultiValueDelimiter));
                }

                //Defaults to the default value
                if (Validator.IsNullOrEmpty(selectedValues))
                {
                    if (selectedValues == null)
                    {
                        selectedValues = new HashSet<string>();
                    }

                    // The default is returned at once and skips the count and subset checks below.
                    if (!Validator.IsNullOrEmpty(DefaultValue))
                    {
                        selectedValues.Add(DefaultValue);
                        return DefaultValue;
                    }
                    else
                    {
                        // When nothing is selected and there is no default, this reports an error
                        // only if the property is required.
                        vr.CheckIsFalse(IsRequired, prefix, "is required");
                    }
                }

                // The checks run only when there are no earlier errors, including errors from base
                // validation.
                if (!vr.IsError())
                {
                    // The selection count must not exceed MaxSelections, for example MaxSelections
                    // 1 with {a, b} fails.
                    if(vr.CheckIsTrue(MaxSelections >= selectedValues.Count ,prefix
                        , String.Format("you can't select more than {0} values",MaxSelections))){

                        if(vr.CheckIsTrue(!IsRequired || selectedValues.Count > 0 ,prefix, "is required"))
                        {
                            // Every selected value must appear in ValidValues, and the comparison
                            // is case sensitive.
                            if(vr.CheckIsTrue(selectedValues.Count == 0 || selectedValues.IsSubsetOf(ValidValues),prefix, "contains an unsupported value"))
                            {
                                // The value is joined in set enumeration order, which may not
                                // match the order it was entered.
                                value = String.Join(MultiValueDelimiterString, selectedValues);
                            }
                        }
                    }
                }
            }
            // On failure the original value is returned unchanged.
            return value;
        }
    }
}

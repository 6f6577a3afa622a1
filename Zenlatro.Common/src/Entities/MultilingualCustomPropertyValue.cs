using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Holds one entered answer for a property: the raw Value, the selected choice keys and their
    /// summed Score.
    /// </summary>
    public class MultilingualCustomPropertyValue : MultilingualCustomProperty, IValidatable
    {
        public static readonly char MultiValueDelimiter = '|';
        public static readonly string MultiValueDelimiterString = MultiValueDelimiter.ToString();

        /// <summary>
        /// Sum of scores of <see cref="SelectedValidValueKeys"/> from <see cref="MultilingualCustomProperty.ValidValues"/>
        /// </summary>
        [JsonProperty]
        public int Score { get; private set; } = 0;

        /// <summary>
        /// Standard (parameterless) constructor for serialization purposes
        /// </summary>
        public MultilingualCustomPropertyValue() : base() { }

        /// <summary>
        /// Construct a <see cref="MultilingualCustomPropertyValue"/>.
        /// Object will be in an initialized state even if (optional) <paramref name="value"/>
        /// or <paramref name="validValueKeys"/> are not supplied.
        /// </summary>
        /// <param name="property">The property</param>
        /// <param name="value">The value. When <paramref name="validValueKeys"/> is not supplied for a property with choices,
        /// the selections are taken from this value using a delimiter of "|".</param>
        /// <param name="validValueKeys">
        /// Default: <code>null</code><br/>
        /// <code>Zero or more keys into <see cref="MultilingualCustomProperty.ValidValues"/> that were chosen.</code>
        /// </param>
        public MultilingualCustomPropertyValue(MultilingualCustomProperty property, string value = null, ISet<string> validValueKeys = null)
          : base(property) => SetPropertyValue(value, validValueKeys);

        /// <summary>
        /// Construct a <see cref="MultilingualCustomPropertyValue"/>.
        /// </summary>
        /// <param name="property">
        /// This contains details about the property. See <see cref="MultilingualCustomProperty"/> for details.
        /// </param>
        /// <param name="value">
        /// Supplies the value and the selected valid values of the property.
        /// The constructor will throw an error if it ensounters a scenario that cannot be processed.
        /// </param>
        public MultilingualCustomPropertyValue(MultilingualCustomProperty property, CustomPropertyValue value)
            : base(property)
        {
            if (value != null)
            {
                SetPropertyValue(value.Value, value.SelectedValidValues);
            }
        }

        /// <summary>Set when using a property that does not use ValidValues</summary>
        [JsonProperty]
        public string Value { get; private set; }

        /// <summary>Set when using a property that does use ValidValues</summary>
        [JsonProperty]
        public ISet<string> SelectedValidValueKeys { get; private set; }

        /// <summary>Check the object for serializations and invalid values</summary>
        /// <param name="prefix">Often the name of a variable or object</param>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(Name), Name);
            // Either a raw Value or selected keys satisfy the required check.
            vr.CheckIsTrue(!IsRequired || !Validator.IsNullOrEmpty(Value) || !Validator.IsNullOrEmpty(SelectedValidValueKeys), prefix + nameof(Value), "is required");
            return vr;
        }

        /// <summary>
        /// Gets a normalized search-friendly value. This mainly affects multi-select select boxes (see <see cref="MultilingualCustomProperty.UsesValidValues"/>)
        /// The array is flattened to a comma-delimited list.
        /// </summary>
        public string GetNormalizedValue()
        {
            // Multiple keys are joined with commas here, while input text is split on the "|"
            // delimiter.
            return UsesValidValues && !Validator.IsNullOrEmpty(SelectedValidValueKeys) ?
                string.Join(",", SelectedValidValueKeys) : Value;
        }

        /// <summary>
        /// Sets <see cref="Value"/> for property</summary>
        /// <param name="value">Specifies both the value and unselected values</param>
        public void SetPropertyValue(CustomPropertyValue value)
        {
            SetPropertyValue(value?.Value, value?.SelectedValidValues);
        }

        /// <summary>Sets <see cref="Value"/> for property using selection as keys into choices.
        /// The first selection in the set is also passed as the property value.</summary>
        /// <param name="value">Specifies both the value and unselected values</param>
        public void SetPropertyValue(ISet<string> value)
        {
            // The first item of an ISet has no defined order; an empty set passes no value.
            SetPropertyValue(value?.FirstOrDefault(), value);
        }

        /// <summary>Sets <see cref="Value"/> for property using selection as keys into choices.
        /// Also used to set the value of properties that do not depend on choices.
        /// A language id may be supplied to perform validations by converting the value to the specified language.
        /// </summary>
        /// <param name="selections">Keys into <code>ValidValues</code>. If empty, they are taken from
        /// <paramref name="value"/> split by "|".</param>
        /// <param name="value">The value of the property.</param>
        /// <param name="langId">
        /// Default <code>0</code>. The language used to match translated selections.
        /// </param>
        public void SetPropertyValue(string value, ISet<string> selections, int langId = 0)
        {
            // Score is reset on every call so a repeated set does not add up earlier selections.
            Score = 0;
            if (!UsesValidValues)
            {// for valid values not used
                Value = AssertIsValidValue(value);
                SelectedValidValueKeys = null;
                return;
            }

            if (Validator.IsNullOrEmpty(selections) && !Validator.IsNullOrEmpty(value))
            {
                // Pipe-delimited text is split into keys; duplicates collapse in the set.
                selections = new HashSet<string>(value.Split(MultiValueDelimiter));
            }
            Validator.AssertIsTrue(!Validator.IsNullOrEmpty(selections) || !IsRequired, Name, "is required");

            HashSet<string> singleSelectionKeys = new HashSet<string>();
            if (!Validator.IsNullOrEmpty(selections))
            {
                foreach (string selection in selections)
                { // foreach selction, assert that it is in the valid values of the property
                    // Keys are stored in canonical form, so different casings or a translated
                    // label of the same option count as one selection.
                    MultilingualValidValue mvv = AssertIsInValidValues(selection, langId);
                    // The score is added once per resolved option, matching the count used in the limit.
                    if (singleSelectionKeys.Add(mvv.Value))
                    {
                        Score += mvv.Score;
                    }
                }

                Validator.AssertIsTrue(singleSelectionKeys.Count <= MaxSelections, Name,
                    $"Only {MaxSelections} selections are allowed; you provided {singleSelectionKeys.Count} selections");
                // A single-select property skips the minimum check.
                Validator.AssertIsTrue(MaxSelections == 1 || !(singleSelectionKeys.Count < MinSelections), Name,
                $"At least {MinSelections} selections must be provided; you only provided {singleSelectionKeys.Count}");

                SelectedValidValueKeys = singleSelectionKeys;
                // The raw value is kept alongside the keys and can still contain the delimited
                // text.
                Value = Validator.IsNullOrEmpty(value) ? null : value; // sets for legacy code
            }
            else
            {
                Value = null;
                SelectedValidValueKeys = null;
            }
        }

        /// <summary>
        /// Converts this object into a <see cref="CustomPropertyValue" /> object.
        /// </summary>
        /// <param name="langId">The language id to use for translations!</param>
        /// <param name="fallbackLangId">(Optional) A language to use if the current language is not available.</param>
        /// <returns>
        /// Fully initialized <see cref="CustomPropertyValue"/> object.
        /// </returns>
        public new CustomPropertyValue ToCustomPropertyValue(int langId, int fallbackLangId = 0)
        {
            CustomPropertyValue cpv = base.ToCustomPropertyValue(langId, fallbackLangId);
            if (UsesValidValues && !Validator.IsNullOrEmpty(SelectedValidValueKeys))
            {
                cpv.SelectedValidValues = new HashSet<string>(SelectedValidValueKeys);
                cpv.Value = Value;
            }
            else if (Value != null)
            { // don't set for selected values where no selections were made
                cpv.Value = Value;
            }
            cpv.Score = Score;

            return cpv;
        }

        /// <summary>
        /// Given a set of selected values from <see cref="MultilingualCustomProperty.ValidValues"/>,
        /// compute the score by adding their values. Missing values will not add to score because scores
        /// are not required. If needed upstream, individual values may validated to ensure that a score for
        /// the <paramref name="selectedValues"/> provided for a property exists.
        /// </summary>
        /// <param name="selectedValues">Keys of <see cref="MultilingualCustomProperty.ValidValues"/> to use</param>
        /// <param name="validValues">see <see cref="MultilingualCustomProperty.ValidValues"/></param>
        public static int CalculateScore(ISet<string> selectedValues, List<MultilingualValidValue> validValues)
        {
            int score = 0;
            if (!Validator.IsNullOrEmpty(selectedValues) && !Validator.IsNullOrEmpty(validValues))
            {
                foreach (string sv in selectedValues)
                {
                    foreach (MultilingualValidValue vv in validValues)
                    {
                        // Matching is case-sensitive and counts every option whose key matches.
                        if (sv.Equals(vv.Value))
                        {
                            score += vv.Score;
                        }
                    }
                }
            }

            return score;
        }
    }
}

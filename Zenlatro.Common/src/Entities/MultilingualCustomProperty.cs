using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// A custom property is a codification of a form field.
    /// These are used in flows and activities and for values that cannot be determined
    /// directly from the usr graph/ad.
    /// The name and label will be defaulted to the property's id.
    /// Example:
    /// 	Property = level
    /// 	Name = level
    /// 	Label = Level
    /// </summary>
    public class MultilingualCustomProperty : IValidatable, IComparable<MultilingualCustomProperty>
    {
        /// <summary>
        /// Represents values as numeric strings so they work in <code>is greater/less</code> conditions.
        /// The Object Values BOOLEAN and Property Values FALSE and TRUE are deprecated.
        /// These were not created with a difference in mind.
        /// Use Object Values NUMBER and Property Values 0 and 1 instead.
        /// </summary>
        public const string TrueValue = "TRUE";

        /// <summary>
        /// Represents values as numeric strings so they work in <code>is greater/less</code> conditions.
        /// The Object Values BOOLEAN and Property Values FALSE and TRUE are deprecated.
        /// These were not created with a difference in mind.
        /// Use Object Values NUMBER and Property Values 0 and 1 instead.
        /// </summary>
        public const string FalseValue = "FALSE";

        /// <summary>
        /// The label to use in html -- without quotes.
        /// </summary>
        public const string TrueLabel = "Yes";

        /// <summary>
        /// The label to use in html -- without quotes.
        /// </summary>
        public const string FalseLabel = "No";

        /// <summary>
        /// The <see cref="SelectHtmlType"/> that indicates the properties should be rendered using checkboxes instead of
        /// a select drop-down.
        /// </summary>
        public const string InputSelectHtmlType = "input";

        /// <summary>
        /// The <see cref="SelectHtmlType"/> that indicates the properties should be rendered using a standard select drop-down.
        /// </summary>
        public const string SelectSelectHtmlType = "select";

        /// <summary>
        /// Format to use to serialize <code>PropertyType.Time</code>.
        /// </summary>
        public const string TimeFormat = @"h\:mm";

        /// <summary>
        /// 2097152 is 2 * 1024 * 1024; the check in AssertIsValidValue compares it against the
        /// string length, so it counts characters of the encoded value rather than decoded bytes.
        /// </summary>
        public const int MaxEmbeddedImageSize = 2097152; // 2MB in bytes

        /// <summary>data type of the custom property</summary>
        public CustomPropertyType PropertyType { get; set; } = CustomPropertyType.Text;

        /// <summary>
        /// Only used when <see cref="UsesValidValues"/> is true.
        /// The maximum number of selections allowed.
        /// </summary>
        public byte MaxSelections { get; set; } = 1;

        /// <summary>
        /// Only used when <see cref="UsesValidValues"/> is true.
        /// The minimum number of selections required.
        /// </summary>
        public byte MinSelections { get; set; } = 1;

        /// <summary>
        /// Ignored unless <see cref="PropertyType"/> is <see cref="CustomPropertyType.Choice"/>.
        /// Options are <see cref="InputSelectHtmlType"/> and <see cref="SelectSelectHtmlType"/>
        /// with dfaults to <see cref="InputSelectHtmlType"/>
        /// </summary>
        public string SelectHtmlType { get; set; } = InputSelectHtmlType;

        /// <summary>optional format for the custom property</summary>
        public FormattingOptions Formatting { get; set; } = FormattingOptions.None;

        /// <summary>
        /// When true, Validate requires Name to be a word of at most 60 characters and uppercases
        /// it; when false the name is kept as given.
        /// </summary>
        public bool UseInFlow { get; set; } = true;

        /// <summary>standard constructor</summary>
        public MultilingualCustomProperty()
        {
        }

        /// <summary>Copy constructor. shallow</summary>
        public MultilingualCustomProperty(MultilingualCustomProperty prop)
        {
            // Reference members such as the label, default value, validation error and ValidValues
            // list are shared with the source, so changing one copy's list or translations changes
            // the other as well.
            Name = prop.Name;
            PropertyType = prop.PropertyType;
            MultilingualLabel = prop.MultilingualLabel;
            MultilingualDefaultValue = prop.MultilingualDefaultValue;
            DefaultValueKey = prop.DefaultValueKey;
            ValidValues = prop.ValidValues;
            IsRequired = prop.IsRequired;
            MaxSelections = prop.MaxSelections;
            MinSelections = prop.MinSelections;
            SelectHtmlType = prop.SelectHtmlType;
            // MaxScore has a private setter and can only be set here or by Validate, so the copy
            // keeps the source's last computed score without recomputing it.
            MaxScore = prop.MaxScore;
            Formatting = prop.Formatting;
            MultilingualValidationError = prop.MultilingualValidationError;
            HtmlInputSettings = prop.HtmlInputSettings;
            UseInFlow = prop.UseInFlow;
        }

        /// <summary>
        /// The name of the property.
        /// </summary>
        public string Name { get; set; }

        /// <summary>The text to display next to the field</summary>
        public TextTranslations MultilingualLabel { get; set; }

        /// <summary>Optional message to display if input fails validation, not used in serverside validation</summary>
        public TextTranslations MultilingualValidationError { get; set; }

        /// <summary>
        /// Only meaningful when <see cref="UsesValidValues"/> is true.
        /// This is the default option.
        /// Looked up in <see cref="ValidValues"/> to find the translations.
        /// A null or empty value is ignored.
        /// </summary>
        public string DefaultValueKey { get; set; }

        /// <summary>
        /// Only used when <see cref="UsesValidValues"/> is false.
        /// Used as the default value for the property.
        /// </summary>
        public TextTranslations MultilingualDefaultValue { get; set; }

        /// <summary>List of valid values to choose from</summary>
        public List<MultilingualValidValue> ValidValues { get; set; }

        /// <summary>
        /// True if <see cref="ValidValues"/> is not empty.
        /// This is a computed property.
        /// </summary>
        public bool UsesValidValues =>
            CustomPropertyType.Choice == PropertyType && !Validator.IsNullOrEmpty(ValidValues);

        /// <summary>whether this property is required</summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// File, embedded image and memo values are left out of search; every other type, including
        /// choices, counts as searchable.
        /// </summary>
        public bool IsSearchable =>
            PropertyType != CustomPropertyType.File && PropertyType != CustomPropertyType.EmbeddedImage &&
            PropertyType != CustomPropertyType.Memo;

        // only used to display input html tag 
        //<inputhtmlsettings> name= or value= should not be a part of the settings
        public string HtmlInputSettings { get; set; }

        /// <summary>
        /// The sum of <code>score</code> for the 
        /// <code>MaxSelections</code> highest scored <see cref="ValidValues"/>.
        /// </summary>
        [JsonProperty]
        public int MaxScore { get; private set; }

        /// <summary>
        /// A choice property whose scores are all zero reports no scoring, the same as a non-choice
        /// property.
        /// </summary>
        public bool UsesScore => MaxScore != 0;

        /// <summary>
        /// Compares the names of the properties.
        /// </summary>
        /// <param name="other">Property to compare to</param>
        /// <returns>Alphabetical order</returns>
        public int CompareTo(MultilingualCustomProperty other)
        {
            // Null names sort first: a missing other or other name ranks this one after it, and a
            // null own name ranks it before any named one.
            if (other == null || other.Name == null)
            {
                return 1;
            }

            if (Name == null)
            {
                return -1;
            }

            // This is a culture-sensitive comparison, whereas Equals compares names ordinally.
            return Name.CompareTo(other.Name);
        }

        /// <summary>Check the object for serializations and invalid values</summary>
        /// <returns>the list of errors if there are any</returns>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            // Nothing else can be checked without a name, because the name becomes part of every
            // nested error prefix.
            if (!vr.CheckRequired(prefix + nameof(Name), Name))
            {
                return vr;
            }

            if (UseInFlow)
            {
                if (vr.CheckIsWord(prefix + nameof(Name), Name, 60))
                {
                    // Names are stored uppercase, so Equals and GetHashCode, which are
                    // case-sensitive, only agree across inputs after Validate has run.
                    Name = Name.ToUpper();
                }
                else
                {
                    return vr;
                }
            }

            string innerPrefix = prefix + Name + ".";

            vr.CheckValid(innerPrefix + nameof(MultilingualLabel), MultilingualLabel);
            vr.CheckIsTrue(
                Enum.IsDefined(typeof(CustomPropertyType), PropertyType), nameof(PropertyType),
                $"{PropertyType} is an unsupported value");

            // Reset before recomputing so that calling Validate repeatedly does not add up scores,
            // and so non-choice properties end with no score.
            MaxScore = 0;

            if (UsesValidValues)
            {
                // Any value other than exactly "input", including null, empty or a differently
                // cased form, is normalized to "select".
                SelectHtmlType = Validator.IsNullOrEmpty(SelectHtmlType) || !InputSelectHtmlType.Equals(SelectHtmlType) ?
                    SelectSelectHtmlType : InputSelectHtmlType;

                if (IsRequired && Validator.IsNullOrEmpty(DefaultValueKey))
                {
                    // A required choice always needs a default, so the first listed option is
                    // taken; UsesValidValues guarantees the list is non-empty.
                    DefaultValueKey = ValidValues.First().Value;
                }
                else if (!Validator.IsNullOrEmpty(DefaultValueKey))
                {
                    vr.CheckIsTrue(
                        ValidValues.Any(vv => DefaultValueKey.Equals(vv.Value)),
                        innerPrefix + nameof(DefaultValueKey), DefaultValueKey + " is not one of the provided ValidValues"
                    );
                }

                // Order matters: clamp to at least 1, then to the option count, then pull
                // MinSelections down, so all three end with Min <= Max <= Count.
                if (MaxSelections == 0)
                {
                    MaxSelections = 1;
                }

                if (MaxSelections > ValidValues.Count)
                {
                    // The cast cannot overflow because MaxSelections is a byte and only reaches
                    // this point when it is larger than the count, so the count is at most 254.
                    MaxSelections = (byte)ValidValues.Count;
                }
                if (MinSelections > MaxSelections)
                {
                    MinSelections = MaxSelections;
                }

                // Worked example: scores 5, 1, 3 with MaxSelections 2 sort to 5, 3, 1, giving
                // MaxScore 5 + 3 = 8; the earlier clamp keeps the loop index inside the list.
                List<int> maxScores = new List<int>(ValidValues.Count);
                ValidValues.ForEach(vv => maxScores.Add(vv.Score));
                maxScores.Sort((a, b) => b.CompareTo(a)); // order descending

                for (int i = 0; i < MaxSelections; ++i)
                {
                    MaxScore += maxScores[i];
                }
            }
            else
            { // clean-up fields
                // For non-choice types, or a choice with no options, the choice-only fields are
                // cleared so they are not stored or used later.
                DefaultValueKey = null;
                ValidValues = null;
                SelectHtmlType = InputSelectHtmlType;
                // A default is kept only for text, memo and hidden types, and only when it has at
                // least one entry.
                if (!CanUseMultilingualDefaultValue() || (MultilingualDefaultValue != null && MultilingualDefaultValue.IsEmpty()))
                {
                    MultilingualDefaultValue = null;
                }
                if (!CanUseFormatting())
                {
                    Formatting = FormattingOptions.None;
                }
                // since both upper and lowercase is Ok, this will make sure we just use lower to prevent a validation error
                // when tests/clients pass a value that is uppercased, but does not apply any formatting
                else if (Formatting.HasFlag(FormattingOptions.Lowercase) && Formatting.HasFlag(FormattingOptions.Uppercase))
                {
                    // Lowercase wins when both cases are set, matching FormatPropertyValue, and
                    // Trim is kept; for example 7 (Lowercase|Uppercase|Trim) becomes 5.
                    Formatting = FormattingOptions.Lowercase | (Formatting & FormattingOptions.Trim);
                }
            }

            return vr;
        }

        /// <returns>If formats can be applied to this specific <see cref="CustomPropertyType"/></returns>
        public bool CanUseFormatting() =>
            PropertyType == CustomPropertyType.Text ||
            PropertyType == CustomPropertyType.Memo ||
            PropertyType == CustomPropertyType.Hidden;

        /// <summary>
        /// Values combine bitwise, so the members must stay powers of two.
        /// </summary>
        [Flags]
        /// <summary>
        /// Only some types (<see cref="PropertyType"/>) can use formatting.
        /// If they can format applies.
        /// </summary>
        public enum FormattingOptions
        {
            None = 0,
            Lowercase = 1,
            Uppercase = 2,
            Trim = 4
        }

        /// <returns>
        ///     For <see cref="PropertyType"/> types that can have <see cref="MultilingualDefaultValue"/>,
        ///     this will be true if it is one of the acceptable types.
        /// </returns>
        public bool CanUseMultilingualDefaultValue() =>
            PropertyType == CustomPropertyType.Text ||
            PropertyType == CustomPropertyType.Memo ||
            PropertyType == CustomPropertyType.Hidden;

        /// <summary>
        /// Builds a property without choices
        /// </summary>
        /// <param name="name">name of the property (unique within set of properties)</param>
        /// <param name="propertyType">The data type of this property</param>
        /// <param name="languageIds">languages to build stubs for</param>
        /// <param name="label">Optional label.  Not normally used by external entities.  Used to instantiate a property.</param>
        /// <param name="htmlInputSettings">
        /// optional html data.  Useful the field is a drop-down or otherwise needs settings.
        /// </param>
        public static MultilingualCustomProperty BuildProperty(
            string name, CustomPropertyType propertyType, List<int> languageIds, string label = null,
            string htmlInputSettings = null)
        {
            // The label falls back to the name when it is null or empty; BuildRequiredTextProperty
            // always uses the name.
            if (string.IsNullOrEmpty(label))
            {
                label = name;
            }

            return new MultilingualCustomProperty
            {
                Name = name,
                IsRequired = false,
                PropertyType = propertyType,
                HtmlInputSettings = htmlInputSettings,
                MultilingualLabel = TextTranslations.BuildTranslations(label, languageIds)
            };
        }

        /// <summary>
        /// Builds a property; just the constant values
        /// </summary>
        /// <param name="name">Name of the property (unique within set of properties)</param>
        /// <param name="languageIds">languages to build stubs for</param>
        /// <param name="useInFlow">If this property is used in a flow</param>
        /// <returns>Standard text property.  Use modifiers to make adjustments.</returns>
        public static MultilingualCustomProperty BuildRequiredTextProperty(string name, List<int> languageIds, bool useInFlow = false)
        {
            return new MultilingualCustomProperty
            {
                Name = name,
                IsRequired = true,
                PropertyType = CustomPropertyType.Text,
                UseInFlow = useInFlow,
                MultilingualLabel = TextTranslations.BuildTranslations(name, languageIds)
            };
        }


        #region IEquatable overrides ##################################

        public override bool Equals(object obj)
        {
            if (!(obj is MultilingualCustomProperty))
            {
                return false;
            }

            return Equals((MultilingualCustomProperty)obj);
        }

        public bool Equals(MultilingualCustomProperty ap)
        {
            return ap != null && Validator.Nvl(Name, "x").Equals(Validator.Nvl(ap.Name, "y"));
        }

        public override int GetHashCode()
        {
            return Validator.Nvl(Name, "x").GetHashCode();
        }
        #endregion IEquatable overrides ###############################


        /// <summary>
        /// Instantiate a non-reusable value that can be used in an activity from a custom property.
        /// </summary>
        /// <param name="langId">The language to use</param>
        /// <param name="fallbackLangId">the language to fallback on if <paramref name="langId"/> could not be satisfied</param>
        public CustomPropertyValue ToCustomPropertyValue(int langId, int fallbackLangId = 0)
        {
            return new CustomPropertyValue
            {
                Name = Name,
                Description = PropertyType == CustomPropertyType.Hidden ? HtmlInputSettings : Name,
                PropertyType = PropertyType,
                DefaultValue = UsesValidValues ?
                    DefaultValueKey : MultilingualDefaultValue?.GetTranslatedText(langId, fallbackLangId, "") ?? "",
                ValidValues = GetTranslatedValidValues(langId, fallbackLangId),
                MaxSelections = this.MaxSelections,
                SelectHtmlType = this.SelectHtmlType,
                IsRequired = IsRequired,
                Value = null,
                Label = MultilingualLabel?.GetTranslatedText(langId, fallbackLangId, Name),
                ErrorMessage = MultilingualValidationError?.GetTranslatedText(langId, fallbackLangId, ""),
                MaxScore = MaxScore
            };
        }

        /// <summary>
        /// Given a <code>langId</code>, returns the default value of the property (if any).
        /// Default value is used when a property is not set (value is null).
        /// </summary>
        /// <param name="langId">The language to get the default value in.</param>
        /// <param name="fallbackLangId">(Optional) If there are no translations for the <paramref name="langId"/>,
        /// then use this langauge as a default.</param>
        /// <returns>Null if there is no default for this language (or any other). Otherwise the translated value of
        /// the default value. </returns>
        public string GetTranslatedDefaultValue(int langId, int fallbackLangId = 0)
        {
            return GetMultilingualDefaultValue(langId, fallbackLangId)?.Text;
        }

        /// <summary>
        /// Given a language Id (<paramref name="langId"/>), get the multi-language value for
        /// a property's default value, optionally using a fallback value (<paramref name="fallbackLangId"/>)
        /// if there is not valu for <paramref name="langId"/>.
        /// </summary>
        /// <param name="langId">A language Id.</param>
        /// <param name="fallbackLangId">(Optional) If there is no value for the <paramref name="langId"/>,
        /// then attempt to find a value for this language id.</param>
        /// <returns>null (no defaukt for this language) or an object, <see cref="MultilingualText"/>, that hold the
        /// multi-language values for the property's/choice's default value</returns>
        public MultilingualText GetMultilingualDefaultValue(int langId, int fallbackLangId = 0)
        {
            if (CustomPropertyType.Choice == PropertyType)
            {
                if (Validator.IsNullOrEmpty(DefaultValueKey))
                {
                    return null;
                }

                // A key that has no matching option yields no default instead of throwing.
                MultilingualValidValue mvv = ValidValues.Find(v => DefaultValueKey.Equals(v.Value));

                if (mvv == null)
                {
                    return null;
                }

                return mvv.Translations.GetTranslation(langId, fallbackLangId);
            }

            return MultilingualDefaultValue?.GetTranslation(langId, fallbackLangId);
        }

        /// <summary>
        /// Only valid if <see cref="UsesValidValues"/> is <code>true</code>.
        /// Translates a language neutral valid value; returns it unchanged if it is not a known valid value.
        /// </summary>
        public string GetTranslatedValidValue(string languageNeutralValue, int langId, int fallbackLangId = 0)
        {
            if (Validator.IsNullOrEmpty(languageNeutralValue) || Validator.IsNullOrEmpty(ValidValues))
            {
                return languageNeutralValue;
            }

            // This match is case-sensitive, unlike AssertIsInValidValues, so a key that differs
            // only in case comes back untranslated.
            MultilingualValidValue mvv = ValidValues.Find(vv => vv.Value.Equals(languageNeutralValue));

            return mvv == null ?
                languageNeutralValue : mvv.Translations.GetTranslatedText(langId, fallbackLangId, languageNeutralValue);
        }

        /// <summary>
        /// Converts any valid values to translated strings for the language. Uses the fallback to translate, if needed
        /// </summary>
        /// <param name="langId">language Id to translate to</param>
        /// <param name="fallbackLangId">fallback language Id to use to translate</param>
        /// <returns>Null if there are not <see cref="ValidValues"/> else a list of translated valid values</returns>
        public List<string> GetTranslatedValidValues(int langId, int fallbackLangId = 0)
        {
            if (Validator.IsNullOrEmpty(ValidValues))
            {
                return null;
            }

            List<string> tmp = new List<string>(ValidValues.Count);
            foreach (MultilingualValidValue vv in ValidValues)
            {
                // The output keeps ValidValues order and has one entry per option; an option with
                // no translation becomes an empty string.
                tmp.Add(vv.Translations.GetTranslatedText(langId, fallbackLangId, ""));
            }
            return tmp;
        }

        /// <summary>
        /// Only applies a valid value to values that were originally created using <see cref="ValidValues"/>
        ///
        /// requires langId because we need to translate the value to tell if it is actually a valid value. Some languages
        /// will have a destination language whose string matches the name of the column (e.g. ES will check Value in Translated:Values even though
        /// it is not useful). It is better than before because we are not returning the default value, which will then
        /// be used by caller in a sql query. Only the selection provided in the request can be used for generating a sql query.
        /// </summary>
        /// <param name="selection">The value to validate</param>
        /// <param name="langId">the language to translate to</param>
        /// <returns>the valid value, if is a valid value; Otherwise an exception is thrown</returns>
        public MultilingualValidValue AssertIsInValidValues(string selection, int langId = 0)
        {
            // Throws on an empty selection or a missing list; callers must check UsesValidValues
            // first.
            Validator.AssertNotEmpty(nameof(selection), selection);
            Validator.AssertNotNull(nameof(ValidValues), ValidValues);

            foreach (MultilingualValidValue vv in ValidValues)
            {
                // The key matches ignoring case, while the translated label must match exactly in
                // langId only, with no fallback language; the first option in list order that
                // matches wins.
                if (selection.Equals(vv.Value, StringComparison.OrdinalIgnoreCase) ||
                    selection.Equals(vv.Translations.GetTranslatedText(langId, langId, "")))
                {
                    return vv;
                }
            }

            throw new ApiException(ValidationResponse.BadRequest(selection, "is not a supported value"));
        }

        /// <summary>
        /// Checks if the provided value is valid for the property.
        /// This should be used by customers who need to validate Custom Property values.
        /// </summary>
        /// <param name="value">A valid Custom Property value as a string.</param>
        /// <returns>The valid Custom Property value as a string.</returns>
        public string AssertIsValidValue(string value)
        {
            // A required property rejects empty values here, before the early return below would
            // let them through.
            if (IsRequired)
            {
                Validator.AssertNotEmpty(Name, value);
            }

            // Choice values come back unchanged; their selections are checked separately by
            // AssertIsInValidValues.
            if (string.IsNullOrEmpty(value) || PropertyType == CustomPropertyType.Choice)
            {
                return value;
            }

            switch (PropertyType)
            {
                case CustomPropertyType.Date:
                    DateTime dt;
                    Validator.AssertIsTrue(
                        DateTime.TryParseExact(
                            value, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out dt
                        ),
                        Name, value + " is an invalid date"
                    );
                    // The date is normalized to the first format, so the stored form is always
                    // yyyy-MM-dd.
                    return dt.ToString(DateFormats[0], DateTimeFormatInfo.InvariantInfo);
                case CustomPropertyType.DateTime:
                    DateTime dtm;
                    Validator.AssertIsTrue(
                        DateTime.TryParseExact(
                            value, DateTimeFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out dtm
                        ),
                        Name, value + " is an invalid date-time"
                    );
                    // Every accepted layout is rewritten in the first format with a literal
                    // trailing "Z", and parsing with DateTimeStyles.None keeps the kind
                    // unspecified; for example "2020-01-02 03:04" becomes "2020-01-02T03:04:00Z".
                    return dtm.ToString(DateTimeFormats[0], DateTimeFormatInfo.InvariantInfo);

                case CustomPropertyType.Time:
                    TimeSpan ts;
                    Validator.AssertIsTrue(
                        TimeSpan.TryParseExact(value, TimeFormat, DateTimeFormatInfo.InvariantInfo, TimeSpanStyles.None, out ts),
                        Name, value + " is an invalid time"
                    );
                    // Time, number and money only validate; the original text is stored, not a
                    // normalized form.
                    break;
                case CustomPropertyType.Memo:
                    // Memo values are cut to 512 characters and text values to 80 before
                    // formatting, which matches the maxlength in DefaultMemoHtmlInputSettings.
                    return FormatPropertyValue(CommonUtility.Trunc(value, 512), Formatting);
                case CustomPropertyType.Text:
                    return FormatPropertyValue(CommonUtility.Trunc(value, 80), Formatting);
                case CustomPropertyType.Number:
                    int i;
                    Validator.AssertIsTrue(int.TryParse(value, out i), Name, value + " is an invalid number");
                    break;
                case CustomPropertyType.Money:
                    decimal d;
                    Validator.AssertIsTrue(
                        decimal.TryParse(value, NumberStyles.Currency, CultureInfo.InvariantCulture, out d),
                        Name, value + " is an invalid money amount"
                    );
                    break;
                case CustomPropertyType.Hidden:
                    return FormatPropertyValue(value, Formatting);
                case CustomPropertyType.EmbeddedImage:
                    // Integer division in the message shows the 2 MB limit as "2".
                    Validator.AssertIsTrue(value.Length <= MaxEmbeddedImageSize, Name, $"Image must be less than {MaxEmbeddedImageSize / (1024 * 1024)} MB. Reduce the size or quality of image");
                    break;
                case CustomPropertyType.File:
                case CustomPropertyType.User:
                    break;
                case CustomPropertyType.Score:
                    int s;
                    // Scores must be whole numbers from 0 to 100 inclusive.
                    Validator.AssertIsTrue(int.TryParse(value, out s) && s >= 0 && s <= 100, Name, value + " is an invalid score");
                    break;
                default:
                    throw new ApiException(
                        ValidationResponse.BadRequest(Name, $"{PropertyType} is an unsupported property type")
                    );
            }

            return value;
        }

        /// <summary>
        /// Parses the value of <paramref name="mcpv"/> as a <see cref="DateTime"/> if its type is a date or date-time.
        /// Otherwise, or if the value cannot be parsed, null is returned.
        /// </summary>
        public static DateTime? GetValueAsDateTime(MultilingualCustomPropertyValue mcpv)
        {
            // Returns null for a null argument, an empty value, an unparsable value or any other
            // property type.
            if (mcpv == null || Validator.IsNullOrEmpty(mcpv.Value))
            {
                return null;
            }

            try
            {
                switch (mcpv.PropertyType)
                {
                    case CustomPropertyType.Date:
                        if (DateTime.TryParseExact(
                            mcpv.Value, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None,
                            out DateTime dt))
                        {
                            return dt;
                        }
                        break;
                    case CustomPropertyType.DateTime:
                        if (DateTime.TryParseExact(
                            mcpv.Value, DateTimeFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None,
                            out DateTime dtm))
                        {
                            return dtm;
                        }
                        break;
                }
            }
            catch (Exception) { /* Couldn't parse value, return null */ }
            return null;
        }

        /// <summary>
        /// Applies the <paramref name="formatting"/> options (trim, lowercase or uppercase) to <paramref name="value"/>.
        /// </summary>
        public static string FormatPropertyValue(string value, FormattingOptions formatting)
        {
            if (formatting == FormattingOptions.None)
            {
                return value;
            }

            string formatted = value;
            // Trim runs before the case change, and Lowercase takes priority over Uppercase when
            // both flags are set.
            if (formatting.HasFlag(FormattingOptions.Trim))
            {
                formatted = formatted.Trim();
            }

            if (formatting.HasFlag(FormattingOptions.Lowercase))
            {
                formatted = formatted.ToLower();
            }
            else if (formatting.HasFlag(FormattingOptions.Uppercase))
            {
                formatted = formatted.ToUpper();
            }

            return formatted;
        }

        /// <summary>
        /// The first entry is the canonical output format; keep it first when adding formats.
        /// </summary>
        public static readonly string[] DateFormats = new[] { "yyyy-MM-dd" };

        /// <summary>
        /// DateTimeFormats[0] is the canonical output of AssertIsValidValue, so new layouts should
        /// be added after it.
        /// </summary>
        public static readonly string[] DateTimeFormats = new[] {
            "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-dd HH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss.fffffffZ",
            "yyyy-MM-ddTHH:mm:ss.fffffffZ", "yyyy-MM-dd HH:mm:ss.ffffffZ", "yyyy-MM-ddTHH:mm:ss.ffffffZ",
            "yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mmZ", "yyyy-MM-dd HH:mmZ",
            "yyyy-MM-ddTHH", "yyyy-MM-dd HH", "yyyy-MM-ddTHHZ"
        };

        public static readonly string DefaultMemoHtmlInputSettings = "rows='5' maxlength='512'";
        public static readonly string DefaultEmbeddedImageHtmlInputSettings = "height='' widgth=''";
    }
}

/*
 * Describes one column to create and turns it into field-definition XML. CreateListColumnInfo
 * copies a typed BaseField into a new instance: it sets DisplayName, which also derives the
 * encoded Name, sets Type from the enum name, and fills the members that apply to that field type.
 * GetSchema then concatenates the non-empty members into a Field element, with optional default,
 * formula, validation and choice children. GetSchema only reads members, except that it prefixes
 * '=' onto DefaultFormula and Formula in place. Because of that, repeated calls give the same XML.
 * Name changes only through the DisplayName setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    [Serializable]
    public class SiteColumnCreationInfo
    {
        /// <summary>
        /// Has a private setter and is assigned only by the DisplayName setter, so Name always
        /// matches the encoded form of the last DisplayName.
        /// </summary>
        public string Name { get; private set; }

        public string FromBaseType { get; set; }

        public string DisplaySize { get; set; }

        public string LookupList { get; set; }

        public string LookupField { get; set; }

        private string _displayName;
        /// <summary>
        /// Assigning a display name also recomputes Name; setting it to null throws, because
        /// GenerateInternalName calls Replace on the value.
        /// </summary>
        public string DisplayName
        {
            get { return this._displayName; }
            set
            {
                this._displayName = value;
                this.Name = GenerateInternalName(value);
            }
        }

        public string Type { get; set; }

        public string Description { get; set; }

        public bool RestrictedMode { get; set; }

        public bool RichText { get; set; }

        /// <summary>
        /// Private, so only code inside this class sets it; CreateListColumnInfo copies it from an
        /// HtmlText field. If it is never set it keeps the enum's default value, and GetSchema
        /// writes that value whenever RichText is true.
        /// </summary>
        private RichTextMode RichTextMode { get; set; }

        public int RowOrdinal { get; set; }

        public bool Required { get; set; }

        public bool EnforceUniqueValues { get; set; }

        public bool Indexed { get; set; }

        public string NumLines { get; set; }

        public string UnlimitedLengthInDocumentLibrary { get; set; }

        public string Format { get; set; }

        public string MaxLength { get; set; }

        public string Min { get; set; }

        public string Max { get; set; }

        public string Percentage { get; set; }

        public string AllowHyperlink { get; set; }

        public string AppendOnly { get; set; }

        public string Decimals { get; set; }

        public string LCID { get; set; }

        public string CalType { get; set; }

        public string Direction { get; set; }

        public bool FillInChoice { get; set; }

        public string ResultType { get; set; }

        public string DefaultURLDesc { get; set; }

        public string ReadOnly { get; set; }

        public string ShowPresence { get; set; }

        public string GroupName { get; set; }

        public string FriendlyFormat { get; set; }

        public string DefaultFormula { get; set; }

        public string Default { get; set; }

        public string Formula { get; set; }

        /// <summary>
        /// Read by GetSchema only for the Choice, MultiChoice and OutcomeChoice types, and must be
        /// non-null for those types, since GetSchema iterates it.
        /// </summary>
        public string[] Choices { get; set; }

        public string VldFormula { get; set; }

        public string VldMessage { get; set; }

        public string Mult { get; set; }

        public string AnchorId { get; set; }

        public string SourceID { get; set; }

        public string TermSet { get; set; }

        public string SspId { get; set; }

        public bool IsPathRendered { get; set; }


        /// <summary>
        /// Replaces each listed punctuation character and the space with an _xHHHH_ escape.
        /// Letters, digits and the underscore pass through unchanged. For example, "Due Date (UTC)"
        /// becomes "Due_x0020_Date_x0020__x0028_UTC_x0029_". No escape contains a character that a
        /// later Replace targets, so the order of the calls does not change the result.
        /// </summary>
        public static string GenerateInternalName(string value)
        {
            value = value
                .Replace("~", "_x007e_")
                .Replace(":", "_x003a_")
                .Replace("!", "_x0021_")
                .Replace("“", "_x0022_")
                .Replace("@", "_x0040_")
                .Replace("|", "_x007c_")
                .Replace("#", "_x0023_")
                .Replace(";", "_x003b_")
                .Replace("$", "_x0024_")
                .Replace("‘", "_x0027_")
                .Replace("%", "_x0025_")
                .Replace("\\", "_x005c_")
                .Replace("^", "_x005e_")
                .Replace("<", "_x003c_")
                .Replace("&", "_x0026_")
                .Replace(">", "_x003e_")
                .Replace("*", "_x002a_")
                .Replace("?", "_x003f_")
                .Replace("(", "_x0028_")
                .Replace(",", "_x002c_")
                .Replace(")", "_x0029_")
                .Replace(".", "_x002e_")
                .Replace("/", "_x002f_")
                .Replace("+", "_x002b_")
                .Replace("`", "_x0060_")
                .Replace("-", "_x002d_")
                .Replace(" ", "_x0020_")
                .Replace("=", "_x003d_")
                .Replace("{", "_x007b_")
                .Replace("}", "_x007d_");

            return value;
        }

        /// <summary>
        /// Builds the XML in a fixed order: the opening Field tag with its attributes, then an
        /// optional DefaultFormula or Default, Formula, Validation and CHOICES children, then the
        /// closing tag. For example, Type "Text", DisplayName "Title A" and Required true, with
        /// nothing else set, gives &lt;Field Name="Title_x0020_A" Type="Text" DisplayName="Title A"
        /// Required="TRUE" &gt;&lt;/Field&gt;.
        /// </summary>
        public string GetSchema()
        {
            // A string attribute is written only when it is non-empty, and a bool attribute only
            // when it is true, always as "TRUE". Some members are written under a different
            // attribute name: LookupList as List, LookupField as ShowField, ShowPresence as
            // Presence, GroupName as Group and FriendlyFormat as FriendlyDisplayFormat.
            var schema =
                "<Field " +
                (!string.IsNullOrEmpty(Name) ? "Name=\"" + Name + "\" " : "") +
                (!string.IsNullOrEmpty(FromBaseType) ? "FromBaseType=\"" + FromBaseType + "\" " : "") +
                (!string.IsNullOrEmpty(DisplaySize) ? "DisplaySize=\"" + DisplaySize + "\" " : "") +
                (!string.IsNullOrEmpty(Type) ? "Type=\"" + Type + "\" " : "") +
                (!string.IsNullOrEmpty(LookupList) ? "List=\"" + LookupList + "\" " : "") +
                (!string.IsNullOrEmpty(LookupField) ? "ShowField=\"" + LookupField + "\" " : "") +
                (!string.IsNullOrEmpty(DisplayName) ? "DisplayName=\"" + DisplayName + "\" " : "") +
                (!string.IsNullOrEmpty(Description) ? "Description=\"" + Description + "\" " : "") +
                (Required ? "Required=\"TRUE\" " : "") + (EnforceUniqueValues ? "EnforceUniqueValues=\"TRUE\" " : "") +
                (Indexed ? "Indexed=\"TRUE\" " : "") +
                (!string.IsNullOrEmpty(UnlimitedLengthInDocumentLibrary)
                    ? "UnlimitedLengthInDocumentLibrary=\"" + UnlimitedLengthInDocumentLibrary + "\" "
                    : "") + (!string.IsNullOrEmpty(NumLines) ? "NumLines=\"" + NumLines + "\" " : "") +
                (!string.IsNullOrEmpty(Format) ? "Format=\"" + Format + "\" " : "") +
                (!string.IsNullOrEmpty(MaxLength) ? "MaxLength=\"" + MaxLength + "\" " : "") +
                (!string.IsNullOrEmpty(Min) ? "Min=\"" + Min + "\" " : "") +
                (!string.IsNullOrEmpty(Max) ? "Max=\"" + Max + "\" " : "") +
                (!string.IsNullOrEmpty(Percentage) ? "Percentage=\"" + Percentage + "\" " : "") +
                (RichText ? "RichText=\"TRUE\" " : "") +
                (RichText
                    ? string.Format("RichTextMode=\"{0}\" ", RichTextMode)
                    : "") +
                (RichText && RichTextMode == RichTextMode.FullHtml ? "IsolateStyles=\"TRUE\" " : "") +
                (!string.IsNullOrEmpty(AllowHyperlink) ? "AllowHyperlink=\"" + AllowHyperlink + "\" " : "") +
                (!string.IsNullOrEmpty(AppendOnly) ? "AppendOnly=\"" + AppendOnly + "\" " : "") +
                (!string.IsNullOrEmpty(Decimals) ? "Decimals=\"" + Decimals + "\" " : "") +
                (!string.IsNullOrEmpty(LCID) ? "LCID=\"" + LCID + "\" " : "") +
                (!string.IsNullOrEmpty(CalType) ? "CalType=\"" + CalType + "\" " : "") +
                (!string.IsNullOrEmpty(Direction) ? "Direction=\"" + Direction + "\" " : "") +
                (FillInChoice ? "FillInChoice=\"TRUE\" " : "") +
                (!string.IsNullOrEmpty(Mult) ? "Mult=\"" + Mult + "\" " : "") +
                (!string.IsNullOrEmpty(ResultType) ? "ResultType=\"" + ResultType + "\" " : "") +
                (!string.IsNullOrEmpty(DefaultURLDesc) ? "DefaultURLDesc=\"" + DefaultURLDesc + "\" " : "") +
                (!string.IsNullOrEmpty(ReadOnly) ? "ReadOnly=\"" + ReadOnly + "\" " : "") +
                (!string.IsNullOrEmpty(ShowPresence) ? "Presence=\"" + ShowPresence + "\" " : "") +
                (!string.IsNullOrEmpty(GroupName) ? "Group=\"" + GroupName + "\" " : "") +
                (!string.IsNullOrEmpty(FriendlyFormat)
                    ? "FriendlyDisplayFormat=\"" + FriendlyFormat + "\" "
                    : "") + ">";

            // DefaultFormula takes precedence, so Default is ignored whenever a formula is
            // present. A formula without a leading '=' gains one, for example "Today" becomes
            // "=Today". The property itself is updated, so a later call leaves it as is.
            if (!string.IsNullOrEmpty(DefaultFormula))
            {
                if (DefaultFormula[0] != '=')
                {
                    DefaultFormula = "=" + DefaultFormula;
                }

                schema = schema + "<DefaultFormula>" + DefaultFormula + "</DefaultFormula>";
            }
            else if (!string.IsNullOrEmpty(Default))
            {
                schema = schema + "<Default>" + Default + "</Default>";
            }

            // For Calculated columns, Formula must be non-empty, because its first character is
            // read; it gets the same '=' prefix as DefaultFormula.
            if (Type == "Calculated")
            {
                if (Formula[0] != '=')
                {
                    Formula = "=" + Formula;
                }

                schema = schema + "<Formula>" + Formula + "</Formula>";
            }

            // A Validation element is written when either the formula or the message is set. The
            // Message attribute appears only when VldMessage is non-empty, and an empty VldFormula
            // yields an empty element body.
            if (Type != "MultiChoice")
            {
                if (!string.IsNullOrEmpty(VldFormula) || !string.IsNullOrEmpty(VldMessage))
                {
                    // Note: multi-choice columns cannot contain validation.

                    schema += "<Validation";
                    if (!string.IsNullOrEmpty(VldMessage))
                        schema += " Message=\"" + VldMessage + "\"";
                    schema += ">" + VldFormula + "</Validation>";
                }
            }

            // Null or empty choices are skipped, and the rest are trimmed. For example, { " Red",
            // "", "Blue " } gives <CHOICE>Red</CHOICE><CHOICE>Blue</CHOICE>.
            if (Type == "Choice" || Type == "MultiChoice" || Type == "OutcomeChoice")
            {
                schema += "<CHOICES>";

                foreach (var choice in Choices)
                {
                    if (!string.IsNullOrEmpty(choice))
                    {
                        schema = schema + "<CHOICE>" + choice.Trim() + "</CHOICE>";
                    }
                }

                schema += "</CHOICES>";
            }

            schema += "</Field>";

            return schema;
        }

        /// <summary>
        /// Copies the members shared by all fields first, then switches on field.Type to copy the
        /// type-specific ones. Where a case casts field directly (Boolean, Note/HTML/Image,
        /// Currency, Text, DateTime, Number, Taxonomy), the object must be of that class, or the
        /// cast throws InvalidCastException.
        /// </summary>
        public static SiteColumnCreationInfo CreateListColumnInfo(BaseField field)
        {
            var siteColumnCreationInfo = new Instructions.SiteColumnCreationInfo();
            // Several cases later reset this to "", and GetSchema then leaves out the Group
            // attribute for those columns.
            siteColumnCreationInfo.GroupName = "Zenlatro Custom Columns";
            // Setting DisplayName here also derives the encoded internal Name from field.Name.
            siteColumnCreationInfo.DisplayName = field.Name;
            // The enum name becomes the schema Type string. GetSchema's "Choice" and "MultiChoice"
            // checks therefore match the Choice and MultiChoice enum members.
            siteColumnCreationInfo.Type = field.Type.ToString();
            siteColumnCreationInfo.Required = field.Required;
            siteColumnCreationInfo.Format = field.Format;

            switch (field.Type)
            {
                case ZenlatroFieldType.Boolean:
                    var sbool = ((Boolean)field);
                    // The default is the underlying integer of DefaultValueType, written as a
                    // decimal string.
                    siteColumnCreationInfo.Default = Convert.ToString((Int32)sbool.DefaultValueType);
                    siteColumnCreationInfo.Description = sbool.Description;
                    break;
                case ZenlatroFieldType.Choice:
                case ZenlatroFieldType.MultiChoice:
                    // A Choice object copies its own settings. Any other object with this Type
                    // falls back to the fixed choices Red, Blue and Green.
                    if (field is Choice)
                    {
                        var sfield = (Choice)field;
                        siteColumnCreationInfo.GroupName = "";
                        siteColumnCreationInfo.Choices = sfield.Choices;
                        siteColumnCreationInfo.Description = sfield.Description;
                        siteColumnCreationInfo.Format = sfield.Format;
                        siteColumnCreationInfo.FillInChoice = sfield.FillInChoice;
                        siteColumnCreationInfo.EnforceUniqueValues = sfield.Unique;

                        // A unique column is also marked Indexed, and the Currency, Text, DateTime
                        // and Number cases below follow the same rule.
                        if (sfield.Unique)
                        {
                            siteColumnCreationInfo.Indexed = true;
                        }

                        // A Calculated default goes to DefaultFormula and any other default to
                        // Default, so GetSchema writes one of the two child elements. The
                        // Currency, Text, DateTime and Number cases follow the same pattern.
                        if (sfield.DefaultValueType == DefaultValueType.Calculated)
                        {
                            siteColumnCreationInfo.DefaultFormula = sfield.DefaultValue;
                        }
                        else
                        {
                            siteColumnCreationInfo.Default = sfield.DefaultValue;
                        }
                    }
                    else
                    {
                        siteColumnCreationInfo.Choices = new[] { "Red", "Blue", "Green" };
                    }

                    break;
                case ZenlatroFieldType.Lookup:
                    // The lookup source list and display field become the List and ShowField
                    // attributes in GetSchema.
                    if (field is Lookup)
                    {
                        var sfield = (Lookup)field;
                        siteColumnCreationInfo.LookupList = sfield.List;
                        siteColumnCreationInfo.LookupField = sfield.ShowField;
                    }
                    else
                    {
                        siteColumnCreationInfo.Choices = new[] { "Red", "Blue", "Green" };
                    }

                    break;
                case ZenlatroFieldType.Note:
                case ZenlatroFieldType.HTML:
                case ZenlatroFieldType.Image:
                    var htmlTextField = (HtmlText)field;
                    siteColumnCreationInfo.Description = htmlTextField.Description;
                    siteColumnCreationInfo.GroupName = "";
                    siteColumnCreationInfo.RichText = htmlTextField.RichText;
                    // Allowed because this static method is inside the same class as the private
                    // property. GetSchema writes it when RichText is true, and also adds
                    // IsolateStyles when it is FullHtml.
                    siteColumnCreationInfo.RichTextMode = htmlTextField.RichTextMode;
                    siteColumnCreationInfo.AppendOnly = htmlTextField.AppendOnly;
                    break;
                case ZenlatroFieldType.URL:
                    if (field is URL)
                    {
                        var sfield = (URL)field;
                        siteColumnCreationInfo.Description = sfield.Description;
                    }

                    break;
                case ZenlatroFieldType.Currency:
                    var currencyField = (SpCurrency)field;
                    siteColumnCreationInfo.Description = currencyField.Description;
                    siteColumnCreationInfo.GroupName = "";
                    siteColumnCreationInfo.EnforceUniqueValues = currencyField.Unique;
                    if (currencyField.Unique)
                    {
                        siteColumnCreationInfo.Indexed = true;
                    }

                    siteColumnCreationInfo.Min = currencyField.MinLength;
                    siteColumnCreationInfo.Max = currencyField.MaxLength;
                    siteColumnCreationInfo.Decimals = currencyField.DecimalPlaces;
                    if (currencyField.DefaultValueType == DefaultValueType.Calculated)
                    {
                        siteColumnCreationInfo.DefaultFormula = currencyField.DefaultValue;
                    }
                    else
                    {
                        siteColumnCreationInfo.Default = currencyField.DefaultValue;
                    }

                    // The same Format string also went into Format above, so a currency column
                    // carries it as both the Format and the LCID attributes.
                    siteColumnCreationInfo.LCID = currencyField.Format;
                    break;
                case ZenlatroFieldType.Text:
                    var textField = (SingleText)field;
                    siteColumnCreationInfo.Description = textField.Description;
                    if (textField.DefaultValueType == DefaultValueType.Calculated)
                    {
                        siteColumnCreationInfo.DefaultFormula = textField.DefaultValue;
                    }
                    else
                    {
                        siteColumnCreationInfo.Default = textField.DefaultValue;
                    }

                    siteColumnCreationInfo.EnforceUniqueValues = textField.Unique;
                    if (textField.Unique)
                    {
                        siteColumnCreationInfo.Indexed = true;
                    }

                    siteColumnCreationInfo.MaxLength = textField.MaxLength;
                    break;
                case ZenlatroFieldType.DateTime:
                    var dateTimeField = (SpDateTime)field;
                    siteColumnCreationInfo.Description = dateTimeField.Description;
                    siteColumnCreationInfo.EnforceUniqueValues = dateTimeField.Unique;
                    if (dateTimeField.Unique)
                    {
                        siteColumnCreationInfo.Indexed = true;
                    }

                    siteColumnCreationInfo.Format = dateTimeField.Format;
                    if (dateTimeField.DefaultValueType == DefaultValueType.Calculated)
                    {
                        siteColumnCreationInfo.DefaultFormula = dateTimeField.DefaultValue;
                    }
                    else
                    {
                        siteColumnCreationInfo.Default = dateTimeField.DefaultValue;
                    }

                    // The comparison is case-sensitive: only exactly "Friendly" gives "Relative",
                    // and any other value, including null, gives "Disabled".
                    siteColumnCreationInfo.FriendlyFormat = dateTimeField.DisplayFormat == "Friendly" ? "Relative" : "Disabled";

                    break;
                case ZenlatroFieldType.Number:
                    var numberField = (SpNumber)field;
                    siteColumnCreationInfo.Description = numberField.Description;
                    siteColumnCreationInfo.EnforceUniqueValues = numberField.Unique;
                    if (numberField.Unique)
                    {
                        siteColumnCreationInfo.Indexed = true;
                    }

                    siteColumnCreationInfo.Format = numberField.Format;
                    siteColumnCreationInfo.Min = numberField.MinLength;
                    siteColumnCreationInfo.Max = numberField.MaxLength;
                    siteColumnCreationInfo.Decimals = numberField.DecimalPlaces;
                    // The bool becomes "TRUE" or "FALSE". Both are non-empty, so every Number
                    // column gets a Percentage attribute.
                    siteColumnCreationInfo.Percentage = numberField.ShowPercentage.ToString().ToUpper();
                    if (numberField.DefaultValueType == DefaultValueType.Calculated)
                    {
                        siteColumnCreationInfo.DefaultFormula = numberField.DefaultValue;
                    }
                    else
                    {
                        siteColumnCreationInfo.Default = numberField.DefaultValue;
                    }

                    break;
                case ZenlatroFieldType.TaxonomyFieldType:
                    var taxonomyField = (TaxonomyField)field;
                    siteColumnCreationInfo.Default = taxonomyField.DefaultValue;
                    siteColumnCreationInfo.GroupName = "";
                    siteColumnCreationInfo.Description = taxonomyField.Description;
                    // The bool becomes "TRUE" or "FALSE", so the Mult attribute is always written
                    // for taxonomy columns.
                    siteColumnCreationInfo.Mult = taxonomyField.AllowMultipleValues.ToString().ToUpper();
                    siteColumnCreationInfo.AnchorId = taxonomyField.AnchorId;
                    siteColumnCreationInfo.SourceID = taxonomyField.SourceID;
                    siteColumnCreationInfo.TermSet = taxonomyField.TermSet;
                    siteColumnCreationInfo.SspId = taxonomyField.SspId;
                    siteColumnCreationInfo.IsPathRendered = false;
                    siteColumnCreationInfo.FillInChoice = taxonomyField.FillInChoice;
                    break;
            }

            // Field types without a case here return with only the shared members set: GroupName,
            // DisplayName and Name, Type, Required and Format.
            return siteColumnCreationInfo;
        }
    }
}

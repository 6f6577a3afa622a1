using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    /// <summary>
    /// Managed-metadata column definition. CreateListColumnInfo copies DefaultValue verbatim into
    /// Default regardless of DefaultValueType. It also copies AllowMultipleValues (as Mult),
    /// AnchorId, SourceID, TermSet, SspId and FillInChoice. GetSchema does not write AnchorId,
    /// SourceID, TermSet or SspId as attributes.
    /// </summary>
    [Serializable]
    [DataContract]
    public class TaxonomyField : BaseField
    {
        /// <summary>
        /// Gets or sets the description for this column.
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the default text displayed in the textbox of this column in the UI.
        /// </summary>
        [DataMember]
        public string DefaultText { get; set; }

        /// <summary>
        /// Copied into the creation info's TermSet, which is separate from TermSetId below.
        /// </summary>
        [DataMember]
        public string TermSet { get; set; }

        /// <summary>
        /// Gets or sets whether or not this column will be added to the default view of the list.
        /// </summary>
        [DataMember]
        public bool AddToDefaultView { get; set; }

        /// <summary>
        /// Gets or sets the default value type. Static denotes a value from a list of choices that you explicity define.
        /// Calculated denotes a formula that you specify, which auto-populates the value.
        /// </summary>
        [DataMember]
        public DefaultValueType DefaultValueType { get; set; }

        /// <summary>
        /// Gets or sets the default value of this column. If DefaultValueType = value, this is the default value that
        /// will be set for this column. If DefaultValueType = formula, this is the formula used to auto-populate the value.
        /// </summary>
        [DataMember]
        public string DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets whether or not the UI should display the "add value to this field" button, allowing users to
        /// add more than one term in a term set to this field.
        /// </summary>
        [DataMember]
        public bool AllowMultipleValues { get; set; }

        /// <summary>
        /// Gets or sets whether or not the values in this column have to be unique.
        /// </summary>
        [DataMember]
        public bool Unique { get; set; }

        /// <summary>
        /// Gets or sets whether or not to allow the situation where the value selected by the user from the term set
        /// does NOT appear as an enumerated item in the UI. If this is true and the term store does not contain
        /// the default value, the user will have to add it first from the term store. If false, the user will not be able to save
        /// the record.
        /// </summary>
        [DataMember]
        public bool FillInChoice { get; set; }

        /// <summary>
        /// Gets or sets the SSP ID (Managed metadata service proxy ID).
        /// </summary>
        [DataMember]
        public string SspId { get; set; }

        /// <summary>
        /// Gets or sets the term set ID, to be used if the term set is stored in two different federated stores and
        /// we need specificity.
        /// </summary>
        [DataMember]
        public string TermSetId { get; set; }

        /// <summary>
        /// Gets or sets whether or not users can create new values in the edit form of the UI.
        /// </summary>
        [DataMember]
        public bool CreateValuesInEditForm { get; set; }

        /// <summary>
        /// Copied as-is into the creation info.
        /// </summary>
        [DataMember]
        public string SourceID { get; set; }

        [DataMember]
        public bool Open { get; set; }

        [DataMember]
        public bool IsKeyword { get; set; }

        /// <summary>
        /// Copied as-is into the creation info.
        /// </summary>
        [DataMember]
        public string AnchorId { get; set; }
    }
}

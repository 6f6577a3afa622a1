namespace Zenlatro.Common.Entities.ContentWorkflow
{
    #region Using

    using Zenlatro.Common.Entities.Rest;
    using Zenlatro.Common.Interfaces.Rest;
    using System;

    #endregion Using

    /// <summary>
    /// The content workflow item.
    /// </summary>
    public class ContentWorkflowItem : IValidatable
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentWorkflowItem"/> class.
        /// </summary>
        public ContentWorkflowItem()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentWorkflowItem"/> class.
        /// </summary>
        public ContentWorkflowItem(ContentWorkflowItem src)
        {
            this.ListId = src.ListId;
            this.ItemId = src.ItemId;
            this.ProcessId = src.ProcessId;
            this.Status = src.Status;
            this.LanguageId = src.LanguageId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentWorkflowItem"/> class.
        /// </summary>
        public ContentWorkflowItem(ContentIdentifier cid, string status)
        {
            this.ListId = cid.ListId;
            this.ItemId = cid.ItemId;
            this.LanguageId = cid.LanguageId;
            // Both id fields default to 0, and Validate rejects any value that is not positive.
            this.ProcessId = cid.ProcessId;
            this.Status = status;
        }
        #endregion Constructors

        #region Public properties

        /// <summary>
        /// Gets or sets the list Id.
        /// </summary>
        public string ListId { get; set; }

        /// <summary>
        /// Gets or sets the item Id.
        /// </summary>
        public int ItemId { get; set; } = 0;

        /// <summary>
        /// Gets or sets the language Id.
        /// </summary>
        public int LanguageId { get; set; } = 0;


        /// <summary>
        /// Gets or sets the process code.
        /// </summary>
        public string ProcessId { get; set; }

        /// <summary>
        /// Gets or sets current status of the content.
        /// </summary>
        public string Status { get; set; }

        #endregion Public properties
        /// <summary>
        /// Combines the list and item ids, e.g. list "abc" and item 7 give "abc-7". The language is
        /// not part of it.
        /// </summary>
        public string ProcessInstanceId
        {
            get
            {
                return String.Format("{0}-{1}", ListId, ItemId);
            }
        }


        #region Public methods

        /// <summary>
        /// The validate.
        /// </summary>
        /// <param name="prefix">
        /// The prefix.
        /// </param>
        /// <returns>
        /// The <see cref="ValidationResponse"/>.
        /// </returns>
        public ValidationResponse Validate(string prefix)
        {
            var validation = new ValidationResponse();
            // This field name is not prefixed, while ItemId and LanguageId are.
            validation.CheckRequired(nameof(this.ListId), this.ListId);
            validation.CheckIsTrue(this.ItemId > 0, prefix + nameof(this.ItemId), "is required");
            validation.CheckIsTrue(this.LanguageId > 0, prefix + nameof(this.LanguageId), "is required");
            validation.CheckRequired(nameof(this.ProcessId), this.ProcessId);
            validation.CheckRequired(nameof(this.Status), this.Status);

            return validation;
        }




        /// <summary>
        /// The to string.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString()
        {
            return ProcessInstanceId;
        }

        #endregion Public methods
    }
}

namespace Zenlatro.Common.Entities.Awards
{
    #region Using

    using Zenlatro.Common.Entities.Rest;
    using Zenlatro.Common.Interfaces.Rest;
    using Newtonsoft.Json;
    using System.Collections.Generic;

    #endregion Using

    /// <summary>
    /// The bulk nominations review.
    /// </summary>
    public class BulkNominationsReview : IValidatable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BulkNominationsReview"/> class.
        /// </summary>
        [JsonConstructor]
        public BulkNominationsReview()
        {

        }

        #region Public properties

        /// <summary>
        /// Gets or sets the nomination ids.
        /// </summary>
        public ISet<string> NominationIds { get; set; }

        /// <summary>
        /// Gets or sets the comments.
        /// </summary>
        public string Comments { get; set; }

        #endregion Public properties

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
            // Only checks the set is present, and its name is reported without the prefix. Using a
            // set means duplicate ids collapse.
            validation.CheckRequired(nameof(this.NominationIds), this.NominationIds);
            return validation;
        }
        #endregion Public methods
    }
}

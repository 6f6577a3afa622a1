/*
 * Gathers a list-items request with its site, list and action, then checks it with rules that
 * depend on that action. The constructor reads the items and the read-only-field flag from the
 * request and accepts a null request. Validate builds a single ValidationResponse that checks the
 * list name, the site URL and the flag. It then requires a non-empty item list and applies
 * per-item rules for update, delete, add and upload. Errors pile up in that one response instead
 * of stopping at the first failure.
 */
namespace Zenlatro.Common.Entities.Services.Authoring
{
    #region Using

    using Zenlatro.Common.Entities.Rest;
    using Zenlatro.Common.Enums.Authoring;
    using Zenlatro.Common.Interfaces.Rest;
    using Newtonsoft.Json;
    using System.Collections.Generic;

    #endregion Using

    /// <summary>
    /// The list items validation.
    /// </summary>
    public class ListItemsValidation : IValidatable
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ListItemsValidation"/> class.
        /// </summary>
        public ListItemsValidation(string siteUrl, string listName, ListItemsRequest input, ItemAction action)
        {
            this.ListName = listName;
            this.SiteUrl = siteUrl;
            // A null request leaves ListItems null, and Validate then reports the items as
            // missing.
            this.ListItems = input?.Items;
            this.Action = action;
            // A null request gives false here instead of throwing.
            this.NeedReadOnlyFieldUpdate = input != null && input.NeedReadOnlyFieldUpdate;
        }

        #endregion Constructors

        #region Public properties

        /// <summary>
        /// Gets or sets the list name.
        /// </summary>
        public string ListName { get; set; }

        /// <summary>
        /// Gets or sets the site url.
        /// </summary>
        public string SiteUrl { get; set; }

        /// <summary>
        /// Gets or sets the list items.
        /// </summary>
        public List<ListItem> ListItems { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether need read only field update.
        /// </summary>
        public bool NeedReadOnlyFieldUpdate { get; set; }

        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        public ItemAction Action { get; set; }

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

            validation.CheckRequired(prefix + nameof(this.ListName), this.ListName);
            validation.CheckRequired(prefix + nameof(this.SiteUrl), this.SiteUrl);
            validation.CheckRequired(prefix + nameof(this.NeedReadOnlyFieldUpdate), this.NeedReadOnlyFieldUpdate);

            // A null or empty list adds one "Items" error and skips every per-item check.
            if (this.ListItems == null || this.ListItems.Count == 0)
                validation.AddValidationResult(ValidationResponse.BadRequest(prefix + "Items", "Required property List Items is missing"));
            else
            {
                foreach (var listItem in this.ListItems)
                {
                    // For update and delete, ItemId must parse as an integer above zero. For
                    // example, "12" passes, "0", "-3" and "abc" give "Invalid", and an empty value
                    // gives "missing".
                    if (this.Action == ItemAction.UpdateItem || this.Action == ItemAction.DeleteItem)
                    {
                        if (string.IsNullOrEmpty(listItem.ItemId))
                            validation.AddValidationResult(ValidationResponse.BadRequest(prefix + nameof(listItem.ItemId), "Required property ItemId is missing"));
                        else if (int.TryParse(listItem.ItemId, out int itemId))
                        {
                            if (itemId <= 0)
                                validation.AddValidationResult(ValidationResponse.BadRequest(prefix + nameof(listItem.ItemId), "Required property ItemId is Invalid"));
                        }
                        else
                            validation.AddValidationResult(ValidationResponse.BadRequest(prefix + nameof(listItem.ItemId), "Required property ItemId is Invalid"));
                    }
                    // UpdateItem sits in both this block and the ItemId block, so one update item
                    // can report an ItemId error and a missing-fields error together.
                    if (this.Action == ItemAction.AddItem || this.Action == ItemAction.UpdateItem)
                    {
                        if (listItem.Item == null || listItem.Item.Count == 0)
                            validation.AddValidationResult(ValidationResponse.BadRequest(prefix + "Items", "Required property List Items is missing"));
                    }
                    // Only UploadItem checks Upload. Per-item errors use keys with no item index,
                    // so several bad items add repeated entries under the same key.
                    if (this.Action == ItemAction.UploadItem)
                    {
                        if (listItem.Upload == null)
                            validation.AddValidationResult(ValidationResponse.BadRequest(prefix + "UploadItems", "Required property Upload is missing"));
                    }
                }
            }


            return validation;
        }

        /// <summary>
        /// The to string.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString() => $"{base.ToString()}; {nameof(this.ListName)} = {this.ListName}; {nameof(this.SiteUrl)} = {this.SiteUrl}; {nameof(this.ListItems)} = {JsonConvert.SerializeObject(this.ListItems)}; {nameof(this.NeedReadOnlyFieldUpdate)} = {this.NeedReadOnlyFieldUpdate}; {nameof(this.Action)} = {this.Action}";

        #endregion Public methods
    }
}

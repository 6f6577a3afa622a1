/*
 * Wraps two authoring requests in IValidatable objects that normalize their input and then run
 * required-field checks. CheckTitleValidation copies a CheckItemsRequest, and
 * TermSetItemsValidation holds the store, term set, parent term and action for a term set change.
 * Validate changes the object's own state before checking, so values read afterwards may differ
 * from those passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    public class CheckTitleValidation : Interfaces.Rest.IValidatable
    {
        /// <summary>
        /// Copies by reference, so Items is the same list the request holds; a null request makes
        /// this throw NullReferenceException.
        /// </summary>
        public CheckTitleValidation(CheckItemsRequest items)
        {
            this.Items = items.Items;
            this.ListName = items.ListName;
            this.ItemId = items.ItemId;
            this.LanguagesId = items.LanguagesId;
            this.AutoTranslate = items.AutoTranslate;
            this.AppendLanguageCode = items.AppendLanguageCode;
        }
        public string ListName { get; set; }
        public List<CheckItemsField> Items { get; set; }
        public string ItemId { get; set; } = "0";
        public string LanguagesId { get; set; }
        public bool AutoTranslate { get; set; }
        public bool AppendLanguageCode { get; set; }

        public Entities.Rest.ValidationResponse Validate(string prefix)
        {
            // The constructor overwrites the "0" default with the request's ItemId, so a null or
            // empty id is reset to "0" here before the required check sees it.
            if (string.IsNullOrEmpty(this.ItemId)) this.ItemId = "0";
            var result = new Entities.Rest.ValidationResponse();
            result.CheckRequired($"{prefix}ListName", this.ListName);
            result.CheckRequired($"{prefix}ItemId", this.ItemId);
            result.CheckRequired($"{prefix}ItemId", this.Items);

            return result;
        }
        public override string ToString()
        {
            // base.ToString() gives the full type name, so the text reads like
            // Zenlatro.Common.Entities.Services.Authoring.CheckTitleValidation; listName = News;
            // itemId = 0;
            return base.ToString() + $"; listName = {this.ListName}; itemId = {this.ItemId};";
        }
    }

    public class TermSetItemsValidation : Interfaces.Rest.IValidatable
    {
        public TermSetItemsValidation(Guid storeId, Guid termSetId, List<string> termSetNames, Zenlatro.Common.Enums.Authoring.ItemAction action, string parentTermId = null)
        {
            this.StoreId = storeId;
            this.TermSetId = termSetId;
            this.ParentTermId = parentTermId ?? string.Empty;
            this.Action = action;
            this.TermSetNames = termSetNames;
        }

        public Guid StoreId { get; set; }
        public Guid TermSetId { get; set; }
        public string ParentTermId { get; set; }
        public List<string> TermSetNames { get; set; }
        public Zenlatro.Common.Enums.Authoring.ItemAction Action { get; set; }
        public Entities.Rest.ValidationResponse Validate(string prefix) 
        {
            //Check if input is empty or whitespace
            if (this.TermSetNames == null || this.TermSetNames.Count ==0)
                return Entities.Rest.ValidationResponse.BadRequest($"{prefix}TermSetNames", "Required property List of Term Set Names is missing");
            // Drops names that are empty or only whitespace and stores the filtered list back;
            // kept names are not trimmed, so ["  ", " Sales"] becomes [" Sales"].
            TermSetNames = TermSetNames.Where(i => !String.IsNullOrEmpty(i.Trim())).ToList();
            // If every name was blank, the same BadRequest is returned; StoreId and TermSetId are
            // checked only after the names pass.
            if (this.TermSetNames==null || this.TermSetNames.Count == 0)
                return Entities.Rest.ValidationResponse.BadRequest($"{prefix}TermSetNames", "Required property List of Term Set Names is missing");
            var result = new Entities.Rest.ValidationResponse();
            result.CheckRequired($"{prefix}StoreId", this.StoreId);
            result.CheckRequired($"{prefix}TermSetId", this.TermSetId);
            return result;
        }
        public override string ToString()
        {
            // Names are written as a JSON array such as ["Sales","HR"].
            return $"{base.ToString()}; StoreId = {this.StoreId}; TermSetId = {this.TermSetId}; TermSetNames = {Newtonsoft.Json.JsonConvert.SerializeObject(this.TermSetNames)}; ParentId = {this.ParentTermId}; Action = {this.Action}";
        }
    }
}

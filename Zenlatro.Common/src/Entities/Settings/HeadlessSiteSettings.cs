/*
 * Holds per-site headless settings. The base type carries URLs, the master page, script and style
 * file sets, the theme and the host, and the derived type adds tenant and customer ids and
 * validation. The copy constructors assign field by field, so JsFileNames and CssFileNames are
 * shared with the source rather than duplicated. Validate changes the object as well as checking
 * it.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;

namespace Zenlatro.Common.Entities.Settings
{
    public class HeadlessSiteSettingsBase
    {
        public HeadlessSiteSettingsBase()
        {

        }

        public HeadlessSiteSettingsBase(HeadlessSiteSettingsBase src)
        {
            Id = src.Id;
            SiteUrl = src.SiteUrl;
            VirtualMasterPageFileName = src.VirtualMasterPageFileName;
            JsFileNames = src.JsFileNames;
            CssFileNames = src.CssFileNames;
            IsDefault = src.IsDefault;
            HostName = src.HostName;
            CssTheme = src.CssTheme;
            TemplateUrlPrefix = src.TemplateUrlPrefix;
        }

        /// <summary>
        /// The setter is protected, so outside code cannot assign Id, but JsonProperty lets
        /// Json.NET still set it during deserialization.
        /// </summary>
        [JsonProperty]
        public string Id { get; protected set; }     

        public string SiteUrl { get; set; }

        public string VirtualMasterPageFileName { get; set; }

        public ISet<string> JsFileNames { get; set; }

        public ISet<string> CssFileNames { get; set; }

     
        public string CssTheme { get; set; }

        public string TemplateUrlPrefix { get; set; }

        public bool IsDefault { get; set; }

        public string HostName { get; set; }

        public override string ToString()
        {
            return "SiteUrl = " + SiteUrl;
        }


    }

    public class HeadlessSiteSettings : HeadlessSiteSettingsBase, IValidatable
    {
        public HeadlessSiteSettings()
        {

        }

        public HeadlessSiteSettings(HeadlessSiteSettings src)
            : base(src)
        {
            TenantId = src.TenantId;
            CustomerId = src.CustomerId;
        }

        /// <summary>
        /// Builds full settings from base settings and replaces the source's Id with the given id.
        /// </summary>
        public HeadlessSiteSettings(string tenantId, string customerId, string id, HeadlessSiteSettingsBase src)
            : base(src)
        {
            TenantId = tenantId;
            CustomerId = customerId;
            Id = id;
        }

        public string TenantId { get; set; }

        public string CustomerId { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var validationResult = new ValidationResponse();
            validationResult.CheckRequired(prefix + "TenantId", TenantId);
            validationResult.CheckRequired(prefix + "CustomerId", CustomerId);
            // SiteUrl is trimmed and lower-cased only when CheckRequired returns true, so " Site/A
            // " becomes "site/a".
            if (validationResult.CheckRequired(prefix + "SiteUrl", SiteUrl))
            {
                SiteUrl = SiteUrl.Trim().ToLower();
            }

            // A new GUID is assigned only when IsError reports no error and Id is null or empty,
            // so an existing Id is kept.
            if (!validationResult.IsError() && Validator.IsNullOrEmpty(Id))
            {
                Id = Guid.NewGuid().ToString();
            }

            return validationResult;
        }

        public override string ToString()
        {
            return "SiteUrl = " + SiteUrl;
        }
    }
}

/*
 * Builds diagnostic reports for the connector. Each validation method returns a ValidateSettings
 * whose ValidationResults is a list of ValidateSetting rows, each with a key, a value, a status of
 * "Success", "Warning" or "Fail" and an optional message. Most failures are caught and turned into
 * a Fail row rather than thrown, and ValidationMessage is set to empty. ValidateAzureSearchSetting
 * uses ValidateSearchKeySetting to point an HTTP failure at the setting most likely at fault, and
 * GetInnerMessages to flatten exception chains into HTML text. The rest of the class adds
 * SharePoint file check-out helpers and AddOrEditConfiguration, which writes one configuration
 * entry to a SharePoint list and then rewrites the cached configuration for that site.
 */
using System;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System.Security;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;
using System.Web;
using System.Linq;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces.Repository;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client.Search.Query;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Threading.Tasks;
using Zenlatro.Interchange.Services.OAuth2;
using Microsoft.Azure.Storage.Queue;
using Microsoft.Azure.Storage;
using Newtonsoft.Json;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.SharePoint.Client.UserProfiles;
using Microsoft.SharePoint.Client.Publishing;
using Microsoft.SharePoint.Client.WorkflowServices;

namespace Zenlatro.Interchange.Services
{
    public partial class ConnectorService : BaseService, IConnectorService
    {
        #region Validate Azure search
        /// <summary>
        /// The three required settings are checked only when the query's runtime class is named
        /// PeopleSearchQuery, compared case-insensitively. The exclude-columns row follows them,
        /// and the live call to ValidateSearchSettings runs only if none of the three required
        /// settings was empty. Any other IPeopleQuery class gets a single Warning row.
        /// </summary>
        public ValidateSettings ValidateAzureSearchSetting(IPeopleQuery peopleQueryInstance)
        {
            var validateSettings = new ValidateSettings();
            var azureSearchSetting = new List<ValidateSetting>();

            // One variable is reused, but a new ValidateSetting is created before every Add, so
            // each row in the list is a separate object that ValidateSearchKeySetting can later
            // modify in place.
            ValidateSetting setting = null; ;
            // Set when any required setting is empty. It stops the live service call from being
            // made with an incomplete configuration, which leaves only the Fail rows for the
            // missing values.
            var valdationFailed = false;
            try
            {
                // The concrete class name is compared, not the interface. A derived or wrapping
                // class with a different name takes the Warning branch even if it queries Azure
                // Search.
                var sourceQueryName = peopleQueryInstance.GetType().Name;
                if (sourceQueryName.Equals("PeopleSearchQuery", StringComparison.InvariantCultureIgnoreCase))
                {
                    #region validate Azure search Service setting
                    if (!string.IsNullOrEmpty(AppSettings.AzureSearchServiceName))
                    {
                        setting = new ValidateSetting()
                        {
                            key = "Azure Search Service Name",
                            value = AppSettings.AzureSearchServiceName,
                            status = "Success"
                        };
                    }
                    else
                    {
                        setting = new ValidateSetting()
                        {
                            key = "Azure Search Service Name",
                            value = "",
                            status = "Fail",
                            message = "AzureSearchServiceName setting is not configured properly"
                        };
                        valdationFailed = true;
                    }
                    azureSearchSetting.Add(setting);

                    if (!string.IsNullOrEmpty(AppSettings.AzureSearchServiceApiKey))
                    {
                        // A present API key is reported with fixed confirmation text, so the key
                        // itself never appears in the report.
                        setting = new ValidateSetting()
                        {
                            key = "Azure Search API Key",
                            value = "Azure Search API key is configured.",
                            status = "Success"
                        };
                    }
                    else
                    {
                        setting = new ValidateSetting()
                        {
                            key = "Azure Search API Key",
                            value = "",
                            status = "Fail",
                            message = "AzureSearchServiceApiKey setting is not configured properly"
                        };
                        valdationFailed = true;
                    }
                    azureSearchSetting.Add(setting);

                    if (!string.IsNullOrEmpty(AppSettings.PeopleDataEntityPrefix))
                    {
                        setting = new ValidateSetting()
                        {
                            key = "People Data Entity Prefix",
                            value = AppSettings.PeopleDataEntityPrefix,
                            status = "Success"
                        };
                    }
                    else
                    {
                        setting = new ValidateSetting()
                        {
                            key = "People Data Entity Prefix",
                            value = "",
                            status = "Fail",
                            message = "PeopleDataEntityPrefix setting is not configured properly"
                        };
                        valdationFailed = true;
                    }
                    azureSearchSetting.Add(setting);
                    #endregion

                    // No emptiness check is made here. The row is Success even when the setting is
                    // null or empty, and the raw value is shown as it is.
                    setting = new ValidateSetting()
                    {
                        key = "Azure Search Exclude Columns",
                        value = AppSettings.AzureSearchExcludeFieldsFromSearch,
                        status = "Success"
                    };
                    azureSearchSetting.Add(setting);

                    #region validate Azure search Service
                    try
                    {
                        // If any required setting is empty, the method returns only the rows built
                        // above, with no row from the service itself.
                        if (!valdationFailed)
                        {
                            peopleQueryInstance.ValidateSearchSettings();
                        }
                    }
                    catch (OAuth2.UnexpectedResponseException ex)
                    {
                        // This exception carries the HTTP response. ValidateSearchKeySetting
                        // downgrades the row that matches the status code to Warning and appends
                        // its own Fail row, then returns the same list.
                        azureSearchSetting = ValidateSearchKeySetting(azureSearchSetting, ex);
                    }
                    catch (Exception ex)
                    {
                        // Any other error from the live check becomes a Fail row whose message
                        // holds the default Azure Search text followed by every message in the
                        // exception chain.
                        setting = new ValidateSetting()
                        {
                            key = "Azure Search Setting",
                            value = "Invalid Azure Search Setting",
                            status = "Fail",
                            message = this.GetInnerMessages(ex)
                        };
                        azureSearchSetting.Add(setting);
                    }
                    #endregion
                }
                else
                {
                    // Reported as a Warning rather than a Fail because the settings cannot be
                    // checked without the PeopleSearchQuery class.
                    setting = new ValidateSetting()
                    {
                        key = "Azure Search Type",
                        value = "We can’t validate azure search setting for IPeopleQuery setting. IPeopleQuery setting should have ‘PeopleSearchQuery’ as a value " +
                        "to validate azure search settings.",
                        status = "Warning",
                        message = string.Empty
                    };
                    azureSearchSetting.Add(setting);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, including exceptions raised while
                // ValidateSearchKeySetting runs. Rows added before the failure stay in the list,
                // and this Fail row is appended after them.
                setting = new ValidateSetting()
                {
                    key = "Azure Search Setting",
                    value = "Failed to validate Azure Search Setting",
                    status = "Fail",
                    message = this.GetInnerMessages(ex)
                };
                azureSearchSetting.Add(setting);
            }
            validateSettings.ValidationResults = azureSearchSetting;
            validateSettings.ValidationMessage = string.Empty;
            return validateSettings;
        }
        #endregion

        #region Validate OAuth token
        /// <summary>
        /// Reads the SharePoint token for the background user under the background processor key.
        /// No token gives a Fail row. A token gives a Success row, and when the repository is an
        /// AzureTableTokenStore, a Warning row is added for each other user that has a token stored
        /// under that same key.
        /// </summary>
        public ValidateSettings ValidateOAuthToken()
        {
            var validateSettings = new ValidateSettings();
            var oAuthStatus = new List<ValidateSetting>();

            ValidateSetting setting = null;

            // The same advice text is used both for a missing token and for an exception, so the
            // report tells the user the same thing in both cases.
            var statusMessageIfTokenNotExist = "Please contact site collection administrator to re-acquire the OAuth token.";

            try
            {
                // The repository is resolved before the token lookup. Its exact runtime type
                // decides below whether the extra token-store scan runs.
                var tokenRepository = ObjectFactory.Get<IRepository<UserToken>>();
                // A null or empty result is treated as no token at all.
                var spToken = this.GetSpToken(AppSettings.GetTenantId(),
                                                      AppSettings.GetBackgroundUser(),
                                                      AppSettings.GetTenantConfig().BackgroundProcessorKey);

                if (string.IsNullOrEmpty(spToken))
                {
                    setting = new ValidateSetting()
                    {
                        key = "Form OAuth Token",
                        value = "OAuth token does not exists",
                        status = "Fail",
                        message = statusMessageIfTokenNotExist
                    };
                    oAuthStatus.Add(setting);
                }
                else
                {
                    setting = new ValidateSetting()
                    {
                        key = "Form OAuth Token",
                        value = "OAuth token exists",
                        status = "Success",
                        message = ""
                    };
                    oAuthStatus.Add(setting);

                    // Exact type equality is used, so a subclass of AzureTableTokenStore skips the
                    // scan for other users.
                    if (tokenRepository.GetType() == typeof(OAuth2.AzureTableTokenStore))
                    {
                        // Check if OAuth token exists for user with background private key 
                        var tokenQueryContext = new UserTokenQueryContext()
                        {
                            UserId = AppSettings.GetBackgroundUser(),
                            SessionId = AppSettings.GetTenantConfig().BackgroundProcessorKey
                        };
                        // Calling .Result blocks until the query finishes. A failure arrives
                        // wrapped in an AggregateException and is handled by the catch below.
                        var backgroundPkUserToken = tokenRepository.GetAllAsync(tokenQueryContext).Result;

                        // check if oauth token exists for other user except the background user
                        if (backgroundPkUserToken != null && backgroundPkUserToken.Any())
                        {
                            // Drops the background user's own entry using an ordinal,
                            // case-sensitive comparison. For example, tokens for "svc" and "alice"
                            // under the key, with "svc" as the background user, leave only
                            // "alice", which becomes one Warning row.
                            backgroundPkUserToken = backgroundPkUserToken.FindAll(x => !x.UserId.Equals(AppSettings.GetBackgroundUser()));
                            foreach (var token in backgroundPkUserToken)
                            {
                                setting = new ValidateSetting()
                                {
                                    key = "Form OAuth Token",
                                    value = "OAuth token also exists for user '" + token.UserId + "' with background query key",
                                    status = "Warning",
                                    message = ""
                                };
                                oAuthStatus.Add(setting);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception goes only to the trace log. The returned row carries the same
                // re-acquire advice as the missing-token case.
                setting = new ValidateSetting()
                {
                    key = "Form OAuth Token",
                    value = "Failed to validate OAuth token",
                    status = "Fail",
                    message = statusMessageIfTokenNotExist
                };
                oAuthStatus.Add(setting);

                // The exception is logged through its ToString form, so the log includes the stack
                // trace and any inner exceptions.
                TraceEvents.Log.Error(string.Format("ConnectorService.ValidateOAuthToken Failed => {0}", ex));
            }

            validateSettings.ValidationResults = oAuthStatus;
            validateSettings.ValidationMessage = string.Empty;

            return validateSettings;
        }
        #endregion

        #region ValidateAzureSearch

        //For verifying azure search settings
        private List<ValidateSetting> ValidateSearchKeySetting(List<ValidateSetting> azureSearchSetting, OAuth2.UnexpectedResponseException ex)
        {
            // Maps the response status to the setting most likely at fault and marks that row
            // Warning. The rows are found by exact key text, so these keys must stay identical to
            // the keys used in ValidateAzureSearchSetting. A missing row is simply skipped.
            ValidateSetting setting = null;
            // The exception's Response is cast to the RestSharp base response to read the
            // StatusCode and ErrorException.
            var response = (RestResponseBase)ex.Response;
            var statusMessage = string.Empty;
            switch (response.StatusCode)
            {
                // 404 points at the entity prefix, because that value forms part of the resource
                // the service looks up.
                case HttpStatusCode.NotFound:
                    setting = azureSearchSetting.Where(i => i.key.Equals("People Data Entity Prefix", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if (setting != null)
                    {
                        setting.status = "Warning";
                    }
                    statusMessage = "Error connecting to Azure search service. Please validate Azure search settings for <b>\"People Data Entity Prefix\"</b> key.";
                    break;
                // 403 points at the API key, which is the credential the service rejected.
                case HttpStatusCode.Forbidden:
                    setting = azureSearchSetting.Where(i => i.key.Equals("Azure Search API Key", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    if (setting != null)
                    {
                        setting.status = "Warning";
                    }
                    statusMessage = "Error connecting to Azure search service. Please validate Azure search settings for <b>\"Azure Search API Key\"</b> key.";
                    break;
                default:
                    // For any other status, the underlying WebException status is read by name.
                    // Any exception raised here, including from this cast, propagates to the outer
                    // catch in ValidateAzureSearchSetting and becomes a Fail row there.
                    var webExceptionStatus = ((WebException)response.ErrorException).Status.ToString();
                    // A DNS failure means the host built from the service name does not resolve,
                    // so the service-name row is the one flagged.
                    if (webExceptionStatus.Equals("NameResolutionFailure", StringComparison.InvariantCultureIgnoreCase))
                    {
                        setting = azureSearchSetting.Where(i => i.key.Equals("Azure Search Service Name", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                        if (setting != null)
                        {
                            setting.status = "Warning";
                        }
                        statusMessage = "Error connecting to Azure search service. Please validate Azure search settings for <b>\"Azure Search Service Name\"</b> key.";
                    }
                    break;
            }

            // Covers the statuses not matched above, such as a 500 or a WebException status other
            // than NameResolutionFailure, with a generic message.
            if (string.IsNullOrEmpty(statusMessage))
            {
                statusMessage = "Error connecting to Azure search service. Please validate Azure search settings.";
            }
            // A Fail row is appended on every path through this method. The messages contain <b>
            // markup, so whatever displays them is expected to render HTML.
            setting = new ValidateSetting()
            {
                key = "Azure Search Setting",
                value = "",
                status = "Fail",
                message = statusMessage
            };
            azureSearchSetting.Add(setting);

            // The list passed in is modified and returned as the same instance.
            return azureSearchSetting;
        }

        /// <summary>
        /// Starts from the given message, or from the default Azure Search text when none is given,
        /// then appends "&lt;br/&gt; - " plus each message down the InnerException chain. For
        /// example, an outer "A" with inner "B" gives the default text + "&lt;br/&gt; -
        /// A&lt;br/&gt; - B". The do-while needs a non-null exception on entry.
        /// </summary>
        private string GetInnerMessages(Exception exception, string message = "")
        {
            message = string.IsNullOrEmpty(message) ? "Error connecting to Azure search service. Please validate Azure search settings." : message;
            StringBuilder sb = new StringBuilder(message);
            do
            {
                sb.Append("<br/> - " + exception.Message);
                exception = exception.InnerException;
            } while (exception != null);

            return sb.ToString();
        }
        #endregion

        #region Distrubution Setting

        /// <summary>
        /// Checks that the distribution queue name is configured, then asks the storage account
        /// named by RemoteStorageConnection whether that queue and a companion poison queue exist.
        /// Each check adds its own row.
        /// </summary>
        public ValidateSettings ValidateContentDistributionSetting()
        {
            var validateSettings = new ValidateSettings();
            var distributionSetting = new List<ValidateSetting>();

            ValidateSetting setting = null;
            try
            {
                var queueName = AppSettings.GetDistributionQueueName();
                // The queue lookups below are skipped when the name is empty, so only the Fail row
                // above is returned.
                if (!string.IsNullOrEmpty(queueName))
                {
                    setting = new ValidateSetting()
                    {
                        key = "Content Distribution Queue Name Setting",
                        value = queueName,
                        status = "Success"
                    };
                }
                else
                {
                    setting = new ValidateSetting()
                    {
                        key = "Content Distribution Queue Name Setting",
                        value = "",
                        status = "Fail",
                        message = "DistributionQueueName setting is not configured properly"
                    };
                }
                distributionSetting.Add(setting);

                if (!string.IsNullOrEmpty(queueName))
                {
                    try
                    {
                        // Parse throws on a malformed connection string. That lands in the inner
                        // catch as "Failed to get queue".
                        var cloudStorageAccount = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection);
                        var cloudQueueClient = cloudStorageAccount.CreateCloudQueueClient();
                        var queueReference = cloudQueueClient.GetQueueReference(queueName);
                        // Exists makes a call to the storage service, so network or authorization
                        // errors also end in the inner catch.
                        var queueExists = queueReference.Exists();

                        if (queueReference == null || !queueExists)
                        {
                            setting = new ValidateSetting()
                            {
                                key = queueName,
                                value = "Distribution Queue does not exist",
                                status = "Fail",
                                message = "Queue does not exist"
                            };
                        }
                        else
                        {
                            setting = new ValidateSetting()
                            {
                                key = queueName,
                                value = "Distribution Queue exist",
                                status = "Success"
                            };
                        }
                        distributionSetting.Add(setting);

                        // For example, "distribution" gives "distribution-poison". Its existence
                        // is checked and reported in the same way as the main queue.
                        var poisonQueueName = queueName + "-poison";
                        var poisonQueueReference = cloudQueueClient.GetQueueReference(poisonQueueName);
                        queueExists = poisonQueueReference.Exists();

                        if (poisonQueueReference == null || !queueExists)
                        {
                            setting = new ValidateSetting()
                            {
                                key = poisonQueueName,
                                value = "Poison Queue does not exist",
                                status = "Fail",
                                message = "Poison Queue does not exist"
                            };
                        }
                        else
                        {
                            setting = new ValidateSetting()
                            {
                                key = poisonQueueName,
                                value = "Poison Queue exist",
                                status = "Success"
                            };
                        }
                        distributionSetting.Add(setting);
                    }
                    catch (Exception ex)
                    {
                        // If the poison check fails after the main queue row was added, both rows
                        // are kept, and this Fail row follows the main queue row.
                        setting = new ValidateSetting()
                        {
                            key = "Content Distribution Queue",
                            value = "Failed to get queue",
                            status = "Fail",
                            message = ex.Message
                        };
                        distributionSetting.Add(setting);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only if reading the queue name setting itself throws.
                setting = new ValidateSetting()
                {
                    key = "Content Distribution Setting",
                    value = "Failed to validate Content Distribution Setting.",
                    status = "Fail",
                    message = ex.Message
                };
                distributionSetting.Add(setting);
            }
            validateSettings.ValidationResults = distributionSetting;
            validateSettings.ValidationMessage = string.Empty;
            return validateSettings;
        }
        #endregion

        #region People Sync

        /// <summary>
        /// Check for user sync status and present number of users synced
        /// </summary>
        /// <param name="peopleQueryInstance"></param>
        /// <returns></returns>
        public ValidateSettings ValidatePeopleSync(IPeopleQuery peopleQueryInstance)
        {
            // Reports the directory's total user count. A count above zero gives a Success row
            // showing that number, and zero or less gives a Fail row with the value "0".
            var validateSettings = new ValidateSettings();
            var peopleSyncStatus = new List<ValidateSetting>();

            ValidateSetting setting = null;
            try
            {
                // Get users and users count from people directory
                var peoples = Task.Run(async () =>
                {
                    // Runs inside the pool-thread task before the query, so whatever context it
                    // sets applies to the thread that makes the call.
                    SetHttpContext();
                    // Only TotalCount is read from the result. Blocking on .Result wraps any
                    // failure in an AggregateException.
                    return await peopleQueryInstance.GetUsersAsync(null, 5, 1, "userPrincipalName", true);
                }).Result;

                if (peoples.TotalCount > 0)
                {
                    // People are synced
                    setting = new ValidateSetting()
                    {
                        key = "People Sync Users Count",
                        value = peoples.TotalCount.ToString(),
                        status = "Success"
                    };
                    peopleSyncStatus.Add(setting);
                }
                else
                {
                    // People are not synced
                    setting = new ValidateSetting()
                    {
                        key = "People Sync Users Count",
                        value = "0",
                        status = "Fail",
                        message = "People are not synced"
                    };
                    peopleSyncStatus.Add(setting);
                }
            }
            catch (Exception ex)
            {
                // With the blocking call, ex is usually an AggregateException whose own message is
                // generic. One level of inner message is appended to give the real cause, which is
                // less than the full chain GetInnerMessages would give.
                var message = ex.Message;
                if (ex.InnerException != null)
                {
                    message = message + " " + ex.InnerException.Message;
                }
                setting = new ValidateSetting()
                {
                    key = "People Sync",
                    value = "Failed to get People Sync Users Count.",
                    status = "Fail",
                    message = message
                };
                peopleSyncStatus.Add(setting);
            }
            validateSettings.ValidationResults = peopleSyncStatus;
            validateSettings.ValidationMessage = string.Empty;

            return validateSettings;
        }
        #endregion

        #region Form Processing

        /// <summary>
        /// Validate from processing settings
        /// </summary>
        /// <param name="formServiceInstance"></param>
        /// <returns></returns>
        public ValidateSettings ValidateFormProcessing(IFormService formServiceInstance)
        {
            // Checks the forms-processing site list: it warns if the current site is not in it,
            // validates each listed URL and its form configuration, then reports pending
            // unprocessed submissions grouped by form name.
            var validateSettings = new ValidateSettings();
            var formProcessingSettingStatus = new List<ValidateSetting>();

            ValidateSetting setting = null;

            // Computed before the try, so a failure here is thrown to the caller instead of
            // becoming a row. First() throws when no web entry contains the current site id. A
            // matching entry such as "abc,sites/hr" gives server URL + "/sites/hr".
            var getCurrentSiteUrl = ContentTypeServiceInstance.GetServerUrl() + "/" + ContentTypeServiceInstance.GetAllWebs().
                                   Where(s => s.Contains(CoreUtility.GetCurrentSiteId())).First().Split(',')[1];
            try
            {
                //Validate forms processing site collection setting
                var formsProcessingSites = AppSettings.GetFormsProcessingSiteCollection().Split(',').ToList();
                // Split always returns at least one element, so IsNullOrWhiteSpace is the test
                // that actually decides this branch.
                if (!string.IsNullOrWhiteSpace(AppSettings.GetFormsProcessingSiteCollection()) && formsProcessingSites.Any())
                {
                    // A plain ordinal substring test against the whole comma-separated setting
                    // string, not a comparison with each entry.
                    if (!AppSettings.GetFormsProcessingSiteCollection().Contains(getCurrentSiteUrl))
                    {
                        setting = new ValidateSetting()
                        {
                            key = "Forms Processing Site Collection",
                            value = "Current site is not specified in forms processing site collection",
                            status = "Warning",
                            message = string.Empty
                        };
                        formProcessingSettingStatus.Add(setting);
                    }

                    // Each entry is used as it is. Well-formed absolute URLs are passed to
                    // ValidateFormsProcessingSiteCollection, which adds its rows to the same list,
                    // and anything else gets a Fail row.
                    foreach (var siteUrl in formsProcessingSites)
                    {
                        //Validate site url
                        if (Uri.IsWellFormedUriString(siteUrl, UriKind.Absolute))
                        {
                            //Validate form configuration in the site
                            ValidateFormsProcessingSiteCollection(siteUrl, formProcessingSettingStatus);
                        }
                        else
                        {
                            setting = new ValidateSetting()
                            {
                                key = "Forms Processing Site Collection",
                                value = siteUrl + " is not a valid URL",
                                status = "Fail",
                                message = string.Empty
                            };
                            formProcessingSettingStatus.Add(setting);
                        }
                    }
                }
                else
                {
                    setting = new ValidateSetting()
                    {
                        key = "Forms Processing Site Collection",
                        value = "FormsProcessingSiteCollection setting is not configured",
                        status = "Fail",
                        message = string.Empty
                    };
                    formProcessingSettingStatus.Add(setting);
                }

                //Validate if any pending forms
                var pendingFormSubmission = GetPendingFormSubmission();
                // A non-empty result is shown as a joined list, for example "Leave(3),Travel(1)",
                // with status Fail.
                if (pendingFormSubmission.Count > 0)
                {
                    setting = new ValidateSetting()
                    {
                        key = "Pending Forms for processing",
                        value = string.Join(",", pendingFormSubmission),
                        status = "Fail",
                        message = "Forms are pending for processing"
                    };
                    formProcessingSettingStatus.Add(setting);
                }
                else
                {
                    setting = new ValidateSetting()
                    {
                        key = "Pending Forms for processing",
                        value = "No forms are pending",
                        status = "Success"
                    };
                    formProcessingSettingStatus.Add(setting);
                }
            }
            catch (Exception ex)
            {
                // Rows added before the failure are kept, so a failed pending-forms query still
                // leaves the site collection rows in the report.
                setting = new ValidateSetting()
                {
                    key = "Form Processing",
                    value = "Failed to get submitted forms",
                    status = "Fail",
                    message = ex.Message
                };
                formProcessingSettingStatus.Add(setting);
            }

            validateSettings.ValidationResults = formProcessingSettingStatus;
            validateSettings.ValidationMessage = string.Empty;
            return validateSettings;
        }

        /// <summary>
        /// Get pending form submission
        /// </summary>
        /// <returns></returns>
        private List<string> GetPendingFormSubmission()
        {
            // Reads submissions whose Processed field is "0", fetching the listed fields with an
            // item limit of LookupItemsCount.Item1000, then counts them per FormName. For example,
            // three "Leave" items and one "Travel" item produce "Leave(3)" and "Travel(1)".
            var pendingFormSubmission = new List<string>();
            var submissionCollection = ListServiceInstance.GetItemsFromList(InterChangeKeys.IdsFormSubmissionslist, new Dictionary<string, string>()
            {
                {"Processed", "0"}
            },
                new List<string>()
            {
                "ID",
                "SiteId", "FormID",
                "FormName", "Processed",
                "ProcessType",
                "ProcessStatus",
                "DownloaderUser",
                "SubmissionID"
            }, true, true, (int)LookupItemsCount.Item1000);
            // An empty query result returns an empty list, which the caller reports as Success.
            if (submissionCollection.Any())
            {
                // Groups on the raw field value of each item and turns each group into a count.
                var submissionGroup = submissionCollection.GroupBy(item => item["FormName"]).ToDictionary(g => g.Key, g => g.Count());
                foreach (var k in submissionGroup)
                {
                    pendingFormSubmission.Add(string.Format("{0}({1})", k.Key, k.Value));
                }
            }
            // ToList returns a new copy of the built list.
            return pendingFormSubmission.ToList();
        }
        #endregion

        #region Form Processing
        /// <summary>
        /// check out to an item
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public bool Checkout(Guid listId, int itemId)
        {
            // Needs two round trips: the first loads the file to read its CheckOutType, and the
            // second sends the CheckOut. A file that is already checked out causes an exception
            // instead of a false result. Returns true on success, and every failure surfaces as an
            // exception.
            var status = false;
            // The context is disposed when the block ends, after both calls have been executed.
            using (ClientContext context = GetClientContext())
            {
                var list = context.Web.Lists.GetById(listId);
                var item = list.GetItemById(itemId);
                var file = item.File;
                context.Load(file);
                // CheckOutType is not available until the load has been executed, so this call
                // must come before the check.
                context.ExecuteQuery();

                if (file.CheckOutType == CheckOutType.None)
                {
                    file.CheckOut();
                }
                else
                {
                    throw new Exception("Item already checked out");
                }
                // Queues nothing else, so this round trip sends only the CheckOut request.
                context.ExecuteQuery();
                status = true;
            }
            return status;
        }

        /// <summary>
        /// Check check out status
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public bool CheckoutStatus(Guid listId, int itemId)
        {
            // Returns true when the file is not checked out, meaning it is free to be checked out,
            // and false when anyone holds it.
            var status = false;
            using (ClientContext context = GetClientContext())
            {
                var list = context.Web.Lists.GetById(listId);
                var item = list.GetItemById(itemId);
                var file = item.File;
                context.Load(file);
                // The file is loaded only to read CheckOutType; nothing is changed.
                context.ExecuteQuery();

                if (file.CheckOutType == CheckOutType.None)
                {
                    status = true;
                }
            }
            return status;
        }
        #endregion

        #region Add Or Edit Congiguration 

        /// <summary>
        /// To Add or Update the configouration changes
        /// </summary>
        /// <param name="config"></param>
        /// <param name="siteUrl"></param>
        /// <returns></returns>
        public bool AddOrEditConfiguration(DigiConfig config, string siteUrl)
        {
            // Updates the item whose Title matches, or adds a new one, in the configuration list
            // for the site. It then applies the same change to the cached list and writes the
            // cache back as a Title-to-Value dictionary. Returns false, with no write, when the
            // cache holds no configuration for the site.
            try
            {
                // With no token set on this service, ListServiceInstance keeps whatever token and
                // site URL it already had.
                if (!string.IsNullOrEmpty(this.SpAccessToken))
                {
                    this.ListServiceInstance.SpAccessToken = this.SpAccessToken;
                    this.ListServiceInstance.SpCurrentSiteUrl = siteUrl;
                }
                // The cache key is derived from the site URL, so each site has its own cached
                // configuration.
                var uniqueKey = CommonUtility.GetUniqueId(siteUrl);
                var configuration = GetConfigurationFromCache(uniqueKey);
                if (configuration != null)
                {
                  
                        Dictionary<string, string> updateContent = new Dictionary<string, string>
                        {
                            { "Value", config.Value }
                        };

                        Dictionary<string, string> filterList = new Dictionary<string, string>()
                                {
                                    { "LinkTitle", config.Title }
                                };

                    // Titles are matched with a current-culture, case-insensitive comparison, and
                    // the list item is located by its LinkTitle.
                    if (configuration.Any(x => x.Title.Equals(config.Title, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            ListServiceInstance.UpdateListContent(InterChangeKeys.DigispaceConfigurationList, filterList, updateContent, true, true);
                            // Keeps the cached copy in step with the list, so the cache write
                            // below reflects the change without reading the list again.
                            configuration.FirstOrDefault(x => x.Title.Equals(config.Title, StringComparison.CurrentCultureIgnoreCase)).Value = config.Value;
                        }
                        else
                        {
                            // The add uses the same two dictionaries, so the new item is described
                            // by the Title and Value pair.
                            ListServiceInstance.AddListContent(InterChangeKeys.DigispaceConfigurationList, filterList, updateContent, true, true);
                            configuration.Add(config);
                        }

                        // ToDictionary throws on duplicate keys, so the cached entries must have
                        // distinct titles for this write to succeed.
                        var keyValuePair = configuration.ToDictionary(k => k.Title, k => k.Value);
                        WriteDigispaceConfigurationToCache(keyValuePair, uniqueKey);
                    return true;
                }
            }

            catch (Exception e)
            {
                throw e;
            }

            // Reached only when no cached configuration exists for the site.
            return false;
        }
        #endregion
    }
}

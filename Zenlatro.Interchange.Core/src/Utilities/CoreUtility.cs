/*
 * Static helpers for the interchange layer. They turn posted HTML form values into typed item
 * fields, align item fields with template metadata, convert calendar recurrence fields between
 * their stored and editable forms, and work out site, subsite and site-collection ids from cookies
 * and session state. GetFieldData is the main entry point: for each template field it picks one
 * branch using the Is* type tests, and it builds values through GetDateTime,
 * GetPublishingUrlSelector and GetPublishingImage. ProcessRecurrenceData and
 * PrepRecurrenceFieldsForUi both act on the EventDate, EndDate and Duration fields. Site ids
 * travel as SiteId_WebId strings joined by PipeChar, and the read helpers depend on the current
 * request's cookies, session and user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web;
using System.Xml.Linq;
using Zenlatro.Common;
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Types;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Recurrence;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DateTime = System.DateTime;
using File = System.IO.File;
using Item = Zenlatro.Interchange.Core.Entities.Item;
using Types = Zenlatro.Interchange.Core.Entities.Types;


namespace Zenlatro.Interchange.Core.Utilities
{
	public static class CoreUtility
	{
		public static readonly string OffSetKet = "zenlatro:timezoneoffset";
		/// <summary>
		/// Separator that joins and splits SiteId_WebId values in the piped-id helpers below.
		/// </summary>
		public static readonly char PipeChar = '_';

		public static readonly string[] AcceptableProtocols =
			{"http://", "https://", "mailto:", "ftp://", "file://", "news:", "/", "\\\\"};

		/// <summary>
		/// Removes the cached auth cookie container, its expiry, the profile title and image, and
		/// the current user from session. Any exception is logged and not rethrown, so callers go
		/// on even if the session store fails.
		/// </summary>
		public static void ClearUserSession()
		{
			Log.Info("Web.Api.SignIn: ClearUserSession");
			try
			{
				AppManager.SessionState.Remove(InterChangeKeys.AuthCachedCookieContainer);
				AppManager.SessionState.Remove(InterChangeKeys.AuthCookieExpires);
				AppManager.SessionState.Remove("zenlatro:ProfileTitle");
				AppManager.SessionState.Remove("zenlatro:ProfileImage");
				AppManager.SessionState.Remove(InterChangeKeys.CurrentUser);
			}
			catch (Exception ex)
			{
				Log.Error("Web.Api.ClearUserVariables", ex);
			}
		}

		public static string SystemField(string fieldName)
		{
			return InterChangeKeys.InternalFieldPrefix + fieldName;
		}

		/// <summary>
		/// Value must already hold a boxed bool, because the direct cast does not convert strings
		/// such as "true". A missing fAllDayEvent field gives false.
		/// </summary>
		public static bool AllDayEvent(Item.Item item)
		{
			var allDay = false;
			var eventField = item.Fields.FirstOrDefault(f => f.Id.Equals("fAllDayEvent"));
			if (eventField != null)
			{
				allDay = (bool) eventField.Value;
			}

			return allDay;
		}

		/// <summary>
		/// Reverses the stored recurrence form for editing. It rebuilds EndDate as EventDate plus
		/// Duration seconds, then drops Duration from the list. For example, EventDate at 09:00
		/// with Duration 5400 gives EndDate 10:30 on the same day, and the method returns 5400. It
		/// returns 0, and leaves the fields alone, when the item is not recurring or one of the
		/// three fields is missing.
		/// </summary>
		public static int PrepRecurrenceFieldsForUi(Item.Item item, Item.TimeZoneInformation tzi)
		{
			var calculatedDurationInSecs = 0;
			var fields = item.Fields;
			if (fields == null) return calculatedDurationInSecs;

			var allDayEvent = fields.FirstOrDefault(f => f.Id.Equals("fAllDayEvent"));
			var recurrenceEvent = fields.FirstOrDefault(f => f.Id.Equals("fRecurrence"));

			// An item counts as recurring here only when both the fAllDayEvent and fRecurrence
			// fields exist and fRecurrence converts to true.
			var isRecurrenceEvent = allDayEvent != null && recurrenceEvent != null &&
			                        Convert.ToBoolean(recurrenceEvent.Value);
			if (!isRecurrenceEvent) return calculatedDurationInSecs;

			var eventDate = fields.FirstOrDefault(f => f.Id.Equals("EventDate"));
			var endDate = fields.FirstOrDefault(f => f.Id.Equals("EndDate"));
			var duration = fields.FirstOrDefault(f => f.Id.Equals("Duration"));

			if (eventDate != null && endDate != null && duration != null)
			{
				var durationInSecs = Convert.ToInt32(duration.Value);
				var startDate = Convert.ToDateTime(eventDate.Value);
				endDate.Value = startDate.AddSeconds(durationInSecs);

				calculatedDurationInSecs = durationInSecs;
				fields.Remove(duration);
			}

			return calculatedDurationInSecs;
		}

		/// <summary>
		/// Flattens every category of the instruction into one field list, keeping category order
		/// and then field order. Only name and type are copied to each template field.
		/// </summary>
		public static TemplateItem ConvertInstructionToTemplate(Instruction instruction)
		{
			var template = new TemplateItem {Name = instruction.Name};
			foreach (var category in instruction.CategoryList)
			{
				foreach (var field in category.FieldList)
				{
					var templateField = new TemplateField
						{Name = field.Name, Type = ConvertToTemplateType(field.Type)};
					template.Fields.Add(templateField);
				}
			}

			return template;
		}

		/// <summary>
		/// LookupMulti maps to the same Lookup type as Lookup, and any unlisted field type falls
		/// back to Text.
		/// </summary>
		public static Type ConvertToTemplateType(ZenlatroFieldType instructionType)
		{
			switch (instructionType)
			{
				case ZenlatroFieldType.Boolean:
					return typeof(Types.Boolean);
				case ZenlatroFieldType.Choice:
					return typeof(Types.Choice);
				case ZenlatroFieldType.Currency:
					return typeof(SpCurrency);
				case ZenlatroFieldType.DateTime:
					return typeof(Types.DateTime);
				case ZenlatroFieldType.Image:
					return typeof(Types.Image);
				case ZenlatroFieldType.Lookup:
					return typeof(Types.Lookup);
                case ZenlatroFieldType.LookupMulti:
                    return typeof(Types.Lookup);

                case ZenlatroFieldType.MultiChoice:
					return typeof(Types.MultiChoice);
				case ZenlatroFieldType.Number:
					return typeof(SpNumber);
				case ZenlatroFieldType.TaxonomyFieldType:
					return typeof(Types.TaxonomyFieldType);
				case ZenlatroFieldType.Text:
					return typeof(Types.Text);
				case ZenlatroFieldType.URL:
					return typeof(PublishingUrlSelector);
				default:
					return typeof(Text);
			}
		}

		/// <summary>
		/// Puts recurrence fields into stored form. Duration becomes the length of the first
		/// occurrence, EndDate becomes the end of the last occurrence, and EventType is set to 1.
		/// It returns true only when fAllDayEvent and fRecurrence both exist and fRecurrence is
		/// true. When it returns false, durationSeconds is 0 and the fields are unchanged.
		/// </summary>
		public static bool ProcessRecurrenceData(List<ItemField> fields, out double durationSeconds)
		{
			// Presence of both fields only makes the item a candidate. The fRecurrence value is
			// checked further down and can turn this back to false.
			var isRecurrenceEvent =
				fields.FirstOrDefault(f => f.Id.Equals("fAllDayEvent")) != null &&
				fields.FirstOrDefault(f => f.Id.Equals("fRecurrence")) != null;
			durationSeconds = 0;
			if (isRecurrenceEvent)
			{
				var eventDate = fields.FirstOrDefault(f => f.Id.Equals("EventDate"));
				var endDate = fields.FirstOrDefault(f => f.Id.Equals("EndDate"));
				var recurrenceEvent = fields.FirstOrDefault(f => f.Id.Equals("fRecurrence"));
				var recurrenceData = fields.FirstOrDefault(f => f.Id.Equals("RecurrenceData"));

				if (recurrenceEvent != null)
				{
					//only process recurring events
					if (Convert.ToBoolean(recurrenceEvent.Value))
					{
						var startDate = Convert.ToDateTime(eventDate.Value);
						var actualEndDate = Convert.ToDateTime(endDate.Value);

						// Combines the start date's calendar day with the end field's hour and
						// minute, with seconds zeroed. For example, a start at 09:00 and an end
						// field at 10:30 on a later day give recurEnd 10:30 on the start day, so
						// durationSeconds is 5400.
						var recurEnd = new DateTime(startDate.Year, startDate.Month, startDate.Day, actualEndDate.Hour,
							actualEndDate.Minute, 0);
						//i want the duration to be anchored off of the first occurrence of the start and end date. we only want the 
						//duration from the initial instance, since the duration will be off for all the others;
						durationSeconds = (recurEnd - startDate).TotalSeconds;
						var recur = new Recuring(Convert.ToDateTime(eventDate.Value), recurEnd, recurrenceData.Value.ToString());
						DateTime start;
						start = default(DateTime);
						DateTime end;
						end = default(DateTime);
						DateTime lastValidEnd;
						lastValidEnd = default(DateTime);

						// Walks the occurrences from Recuring.GetNext. After the first occurrence
						// the cutoff becomes that end plus 149 years, and the loop stops at the
						// first occurrence ending on or after the cutoff. lastValidEnd keeps the
						// last end before it. If there are no occurrences, EndDate is set to
						// default(DateTime).
						var maxDate = DateTime.UtcNow.AddYears(150);
						var exitOut = false;
						while (recur.GetNext(ref start, ref end))
						{
							if (!exitOut)
							{
								exitOut = true;
								maxDate = end.AddYears(149);
							}

							if (end >= maxDate)
							{
								break;
							}
							lastValidEnd = end;
						}

						// EndDate is removed and added again after Duration, so Duration (when it
						// is new) comes just before it and EndDate ends up last among the fields
						// touched here.
						endDate.Value = lastValidEnd;

						var maybDuration = fields.FirstOrDefault(f => f.Id == "Duration");
						var addingToFields = false;
						if (maybDuration == null)
						{
							maybDuration = new ItemField("Duration", Convert.ToInt32(durationSeconds))
							{Type = typeof(SpNumber)};
							addingToFields = true;
						}
						else
						{
							maybDuration.Value = Convert.ToInt32(durationSeconds);
						}

						maybDuration.Type = typeof(SpNumber);

						fields.Remove(endDate);
						if (addingToFields) fields.Add(maybDuration);
						fields.Add(endDate);

						// EventType is created when absent, and in every case it is forced to the
						// number 1.
						var maybeEventT = fields.FirstOrDefault(f => f.Id == "EventType");
						var addingEventTypeToFields = false;
						if (maybeEventT == null)
						{
							maybeEventT = new ItemField("EventType", 1);
							addingEventTypeToFields = true;
						}

						maybeEventT.Type = typeof(SpNumber);
						maybeEventT.Value = 1;
						if (addingEventTypeToFields) fields.Add(maybeEventT);
					}
					else
					{
						isRecurrenceEvent = false;
					}
				}
			}

			return isRecurrenceEvent;
		}


		/// <summary>
		/// Only the first non-empty base is used, with trailing slashes trimmed, so a base ending
		/// in "/" joined to a path starting with "/" gives one slash. The test is a
		/// case-insensitive "http" prefix, which also covers https. If the list has no usable base,
		/// the url is returned unchanged.
		/// </summary>
		public static string FullyQualifyUrl(string url, List<string> baseUrlList)
		{
			if (!url.ToLower().StartsWith("http"))
			{
				foreach (var baseUrl in baseUrlList)
				{
					if (string.IsNullOrEmpty(baseUrl))
						continue;

					var cleanedBaseUrl = baseUrl;
					if (baseUrl.EndsWith("/"))
					{
						cleanedBaseUrl = baseUrl.TrimEnd('/');
					}

					url = cleanedBaseUrl + url;
					break;
				}
			}

			return url;
		}

		/// <summary>
		/// Copies template metadata onto matching item fields, matched by Id. It inserts template
		/// fields the item lacks, so the item follows template order. When includeHidden is false,
		/// hidden fields that are not required are skipped and do not advance the position.
		/// </summary>
		public static void PopulatePropertyTypes(Item.Item item, TemplateItem template, bool includeHidden = true)
		{
			// trackIndex is the position the current template field should take in item.Fields.
			// Example: template A,B,C and item A,C. B is missing at trackIndex 1, which is less
			// than the count of 2, so B is inserted at 1 and the result is A,B,C.
			var trackIndex = -1;
			foreach (var field in template.Fields)
			{
				if (!includeHidden && !field.IsRequired && field.IsHidden) continue;
				trackIndex++;
				var field1 = field;
				var itemField = item.Fields.FirstOrDefault(x => x.Id == field1.Id);

				if (itemField != null)
				{
					// Type, Id, Name, RichTextMode and DisplayOrder always come from the template.
					// The boolean flags are ORed, so neither side can clear a flag set by the
					// other. SchemaXml, Validation and Hint keep the item's value unless it is
					// blank.
					itemField.RichTextMode = field.RichTextMode;
					itemField.Type = field.Type;
					itemField.Id = field.Id;
					itemField.Name = field.Name;
					itemField.IsRequired = itemField.IsRequired || field.IsRequired;
					itemField.AllowMulti = itemField.AllowMulti || field.AllowMulti;
					itemField.AllowFillIn = itemField.AllowFillIn || field.AllowFillIn;
					itemField.SchemaXml = (itemField.SchemaXml == null || itemField.SchemaXml.Trim().Length <= 0)
						? field.SchemaXml
						: itemField.SchemaXml;
					itemField.Validation = (itemField.Validation == null || itemField.Validation.Trim().Length <= 0)
						? field.Validation
						: itemField.Validation;
					itemField.Hint = (itemField.Hint == null || itemField.Hint.Trim().Length <= 0)
						? field.Hint
						: itemField.Hint;
					itemField.IsMetaDataField = itemField.IsMetaDataField || field.IsMetaDataField;
					itemField.IsHidden = itemField.IsHidden || field.IsHidden;
					itemField.IsAutoTranslate = itemField.IsAutoTranslate || field.IsAutoTranslate;
					itemField.DisplayOrder = field.DisplayOrder;
				}
				else
				{
					// When the position is past the end of the list, the field is appended,
					// because Insert would throw.
					if (trackIndex >= item.Fields.Count)
					{
						Log.Info(string.Format("Appending field {0} to item.Fields (trackIndex {1})", field.Name, trackIndex));
						item.Fields.Add(new ItemField(field.Name, field.Id, "")
						{
							RichTextMode = field.RichTextMode,
							Type = field.Type,
							IsRequired = field.IsRequired,
							AllowMulti = field.AllowMulti,
							SchemaXml = field.SchemaXml,
							AllowFillIn = field.AllowFillIn,
							Validation = field.Validation,
							Description = field.Description,
							Hint = field.Hint,
							IsMetaDataField = field.IsMetaDataField,
							IsHidden = field.IsHidden,
							IsAutoTranslate = field.IsAutoTranslate,
							DisplayOrder = field.DisplayOrder
						});
					}
					else
					{
						Log.Info(string.Format("Inserting field {0} into item.Fields (trackIndex {1})", field.Name, trackIndex));
						item.Fields.Insert(trackIndex, new ItemField(field.Name, field.Id, "")
						{
							RichTextMode = field.RichTextMode,
							Type = field.Type,
							IsRequired = field.IsRequired,
							AllowMulti = field.AllowMulti,
							SchemaXml = field.SchemaXml,
							AllowFillIn = field.AllowFillIn,
							Validation = field.Validation,
							Description = field.Description,
							Hint = field.Hint,
							IsMetaDataField = field.IsMetaDataField,
							IsHidden = field.IsHidden,
							IsAutoTranslate = field.IsAutoTranslate,
							DisplayOrder = field.DisplayOrder
						});
					}
				}
			}

			// TimeZone and XMLTZone are always hidden and typed as Text, whatever the template
			// said about them.
			if (item != null)
			{
				var timeZoneItem = item.Fields.FirstOrDefault(f => f.Id == "TimeZone");
				if (timeZoneItem != null)
				{
					timeZoneItem.IsHidden = true;
					timeZoneItem.Type = typeof(Text);
				}

				timeZoneItem = item.Fields.FirstOrDefault(f => f.Id == "XMLTZone");
				if (timeZoneItem != null)
				{
					timeZoneItem.IsHidden = true;
					timeZoneItem.Type = typeof(Text);
				}
			}
		}

		/// <summary>
		/// Returns true if any single term is found, ignoring case. Text is split on double quotes,
		/// and each segment that is neither first nor last is matched whole as a phrase. The first
		/// and last segments are split on spaces into words. Example: a "b c" d tests the words a
		/// and d and the phrase b c. An empty search term gives true, because IndexOf of an empty
		/// string is 0.
		/// </summary>
		public static bool ContainsSearchTerm(string text, string searchTerm)
		{
			var resultBool = false;
			if (!String.IsNullOrEmpty(searchTerm))
			{
				var split = searchTerm.Split('"');
				for (var i = 0; i < split.Length; i++)
				{
					if (!string.IsNullOrEmpty(split[i]))
					{
						if (i > 0 && i + 1 < split.Length)
						{
							var b = text.IndexOf(split[i], StringComparison.OrdinalIgnoreCase) >= 0;
							resultBool = resultBool || b;
						}

						else
						{
							var word = split[i].Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
							foreach (var t in word)
							{
								var b = text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
								resultBool = resultBool || b;
							}
						}
					}
				}
			}
			else
			{
				resultBool = text.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0;
			}

			return resultBool;
		}

		public static void GetFieldData(List<TemplateField> templateFields, List<ItemField> itemFields, HttpRequestBase request)
		{
			GetFieldData(templateFields, itemFields, request, "");
		}

		/// <summary>
		/// Fills itemFields from the posted form, one template field at a time. Each type branch
		/// ends with continue, so the first matching test decides how a field is read. The order of
		/// the tests matters, for example Boolean-like types are caught by IsCheckboxOrRadio before
		/// any later test. Form keys are prefix plus the field Id, with suffixes for companion
		/// inputs.
		/// </summary>
		public static void GetFieldData(List<TemplateField> templateFields, List<ItemField> itemFields,
			HttpRequestBase request, string prefix, AppConfiguration appConfig = null)
		{
			var isRecurrencePage = false;

			var index = 0;
			var fieldsToExclude = new List<string>();
			if (appConfig != null)
			{
				// Names of fields marked IsHidden in the app configuration are never written.
				// Their current item values are kept as they are.
				fieldsToExclude = appConfig.Fields.Where(field => field.IsHidden).Select(field => field.Name).ToList();
			}

			foreach (var param in templateFields)
			{
				//If field from config 'Fields' has IsHidden = true,then do not update that field
				if (fieldsToExclude.Contains(param.Name)) continue;
				// Choice, MultiChoice, Radio, Boolean, AllDayEvent and Recurrence all come through
				// here. When an input is unchecked or left blank, the browser posts nothing, so a
				// missing or blank key is treated as an explicit empty value and not as "leave
				// unchanged".
				if (IsCheckboxOrRadio(param.Type))
				{
					var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
					// We need to set an empty value
					var fieldAdded = false;
					if (field == null)
					{
						field = new ItemField(param.Id, null) {Type = param.Type, Name = param.Name, IsRequired = param.IsRequired};
						fieldAdded = true;
					}

					if (request.Form[prefix + param.Id] == null || request.Form[prefix + param.Id].Trim().Length == 0)
					{
						if (IsBoolean(param.Type))
						{
							field.Value = false;
						}
						else
						{
							field.Value = "";
						}

						if (fieldAdded)
						{
							itemFields.Add(field);
						}
					}
					else
					{
						if (IsBoolean(param.Type))
						{
							var boolValue = request.Form[prefix + param.Id];

							// Matching is on the lowercased value. The combined "on,true" form is
							// also accepted, and anything unlisted gives false.
							switch (boolValue.ToLower())
							{
								case "on":
								case "true":
								case "1":
								case "yes":
								case "on,true":
									// When a checkbox is 'checked', HTML POST will return 'on', or 'true' if there isn't a 'value' attribute specified.
									field.Value = true;
									break;
								default:
									field.Value = false;
									break;
							}

							if (fieldAdded)
							{
								itemFields.Add(field);
							}
						}
						else
						{
							//IR-26017: Replacing comma with semi colon here so that ',' value can be accepted in multi-select dropdown
							//As ','. is used to store multi-select values in a string
							field.Value = request.Form[prefix + param.Id].Replace(",", ";");
							if (fieldAdded)
							{
								itemFields.Add(field);
							}
						}
					}

					// A Recurrence field anywhere on the form causes RecurrenceData to be copied
					// from the request after the loop.
					if (param.Type == typeof(Types.Recurrence))
					{
						isRecurrencePage = true;
					}

					continue;
				}

				// The first uploaded file in the request is used for every File field. When
				// nothing is uploaded, an existing value is left as it is and no field is added.
				if (param.Type == typeof(Types.File))
				{
					var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
					var hasFileInRequest = request.Files != null && request.Files.Count > 0;
					if (hasFileInRequest)
					{
						if (field != null)
						{
							field.Value = request.Files[0];
						}
						else
						{
							itemFields.Add(new ItemField(param.Id, request.Files[0]));
						}
					}

					continue;
				}


				// A blank date input stores null, which clears the field, and otherwise the value
				// is parsed by GetDateTime.
				if (IsDateField(param.Type))
				{
					var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
					object val = null;
					if (!string.IsNullOrEmpty(request.Form[prefix + param.Id]))
					{
						val = GetDateTime(param.Id, request, prefix, index);
					}

					if (field != null)
					{
						field.Value = val;
					}
					else
					{
						itemFields.Add(new ItemField(param.Id, val));
					}

					continue;
				}

				// Values here and in the later branches come from request.Unvalidated, so posted
				// markup is not rejected by request validation. A key that is absent from the
				// request leaves the field unchanged.
				if (IsPublishingUrlSelector(param.Type))
				{
					if (!String.IsNullOrWhiteSpace(param.Id) && request.Unvalidated[prefix + param.Id] != null)
					{
						var val = GetPublishingUrlSelector(param.Id, request, prefix);
						var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
						if (field != null)
						{
							field.Value = val;
						}
						else
						{
							var itemField = new ItemField(param.Id, val) {Type = typeof(PublishingUrlSelector)};
							itemFields.Add(itemField);
						}
					}

					continue;
				}

				if (IsPublishingImage(param.Type))
				{
					if (!String.IsNullOrWhiteSpace(param.Id) && request.Unvalidated[prefix + param.Id] != null)
					{
						var val = GetPublishingImage(param.Id, request, prefix);
						var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
						if (field != null)
						{
							field.Value = val;
						}
						else
						{
							var itemField = new ItemField(param.Id, val) {Type = typeof(PublishingImage)};
							itemFields.Add(itemField);
						}
					}

					continue;
				}

				if (IsUrlSelector(param.Type))
				{
					var urlSelector = new MappingFieldUrlValue();
					var url = request.Form[prefix + param.Id] != null ? request.Form[prefix + param.Id] : "";
					if (!string.IsNullOrEmpty(url))
					{
						var hasProtocol = false;
						foreach (var protocol in AcceptableProtocols)
						{
							if (url.ToLower().StartsWith(protocol))
							{
								hasProtocol = true;
								break;
							}
						}

						if (!hasProtocol) url = "http://" + url;
						var description = request.Form[prefix + param.Id + "_title"] != null
							? request.Form[prefix + param.Id + "_title"]
							: "";
						urlSelector.Description = description;
						urlSelector.Url = url;
					}

					var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
					if (field != null)
					{
						field.Value = urlSelector;
					}
					else
					{
						var itemField = new ItemField(param.Id, urlSelector) {Type = typeof(UrlSelector)};
						itemFields.Add(itemField);
					}

					continue;
				}

				// Expects a JSON SelectedTaxonomyNodes value. If parsing fails, a warning is
				// logged and an empty SelectedTaxonomyNodes is stored, not the raw text.
				if (IsTaxonomyType(param.Type))
				{
					if (!string.IsNullOrWhiteSpace(param.Id) && request.Unvalidated[prefix + param.Id] != null)
					{
						var taxonomyItem = new SelectedTaxonomyNodes();
						try
						{
							taxonomyItem = JsonConvert.DeserializeObject<SelectedTaxonomyNodes>(request.Unvalidated[prefix + param.Id]);
						}
						catch
						{
							Log.Warning("Deserialization of '" + request.Unvalidated[prefix + param.Id] + "' failed.");
						}

						var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
						if (field != null)
						{
							field.Value = taxonomyItem;
						}
						else
						{
							var itemField = new ItemField(param.Id, taxonomyItem) {Type = param.Type};
							itemFields.Add(itemField);
						}
					}

					continue;
				}

				if (IsLookup(param.Type))
				{
					if (!string.IsNullOrWhiteSpace(param.Id) && request.Unvalidated[prefix + param.Id] != null)
					{
						var val = request.Unvalidated[prefix + param.Id];

						// The literal text "null" in any casing is stored as an empty string.
						if (val == null || val.Equals("null", StringComparison.InvariantCultureIgnoreCase))
							val = "";

						var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
						if (field != null)
						{
							field.Value = val;
						}
						else
						{
							itemFields.Add(new ItemField(param.Id, val));
						}

					}
					else
					{
						// A lookup key missing from the request removes the field from the list.
						// If the field was never present, List.Remove of null simply returns
						// false.
						var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
						itemFields.Remove(field);
					}

					continue;
				}

				if (IsImageType(param.Type))
				{
					if (!String.IsNullOrWhiteSpace(param.Id) && request.Unvalidated[prefix + param.Id] != null)
					{
						var url = request.Unvalidated[prefix + param.Id];
						var desc = request.Unvalidated[prefix + param.Id + "Description"];
						// With no description posted, the image URL is used as its description.
						desc = string.IsNullOrEmpty(desc) ? url : desc;
						var field = itemFields.FirstOrDefault(x => x.Id == param.Id);

						var imgField = new MappingFieldUrlValue {Url = url, Description = desc};
						if (field != null)
						{
							field.Value = imgField;
						}
						else
						{
							itemFields.Add(new ItemField(param.Id, imgField));
						}
					}

					continue;
				}

				// Every other type stores the raw posted string. For rich text, a companion
				// "_rte_spSave" value is used in place of the editor value when it is present.
				if (!String.IsNullOrWhiteSpace(param.Id) && request.Unvalidated[prefix + param.Id] != null)
				{
					var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
					if (field != null)
					{
						if (IsRichText(param.Type))
						{
							var value = request.Unvalidated[prefix + param.Id];

							//system field containing sanitized html from SP
							if (request.Unvalidated[prefix + param.Id + "_rte_spSave"] != null)
							{
								value = request.Unvalidated[prefix + param.Id + "_rte_spSave"];
							}

							field.Value = value;
						}
						else
						{
							field.Value = request.Unvalidated[prefix + param.Id];
						}
					}
					else
					{
						itemFields.Add(new ItemField(param.Id, request.Unvalidated[prefix + param.Id]));
					}
				}
				else
				{
					// As with lookups, a field whose key is missing from the request is dropped
					// from the list.
					var field = itemFields.FirstOrDefault(x => x.Id == param.Id);
					itemFields.Remove(field);
				}
			}

			// RecurrenceData is read without the prefix and stored as a string-typed field. It may
			// be null if the request lacks it.
			if (isRecurrencePage)
			{
				var val = request.Unvalidated["RecurrenceData"];
				var field = itemFields.FirstOrDefault(x => x.Id == "RecurrenceData");
				if (field != null)
				{
					field.Value = val;
				}
				else
				{
					itemFields.Add(new ItemField
						{Name = "RecurrenceData", Id = "RecurrenceData", Value = val, Type = typeof(string)});
				}
			}
		}

		public static bool IsDateField(Type type)
		{
			return type == typeof(Date) || type == typeof(Types.DateTime);
		}

		public static bool IsLookup(Type type)
		{
			return type == typeof(Types.Lookup);
		}

		public static bool IsRichText(Type type)
		{
			return type == typeof(RichText);
		}

		public static bool IsPublishingImage(Type type)
		{
			return type == typeof(PublishingImage);
		}

		public static bool IsPublishingUrlSelector(Type type)
		{
			return type == typeof(PublishingUrlSelector);
		}

		public static bool IsUrlSelector(Type type)
		{
			return type == typeof(UrlSelector);
		}

		/// <summary>
		/// IsBoolean covers a subset of these types. GetFieldData uses that split to choose between
		/// a true/false value and a text value.
		/// </summary>
		public static bool IsCheckboxOrRadio(Type type)
		{
			return type == typeof(Types.Choice) ||
			                type == typeof(Types.MultiChoice) ||
			                type == typeof(Radio) ||
			                type == typeof(Types.Boolean) ||
			                type == typeof(AllDayEvent) || type == typeof(Types.Recurrence);
		}

		public static bool IsBoolean(Type type)
		{
			return type == typeof(Types.Boolean) ||
			                type == typeof(AllDayEvent) || type == typeof(Types.Recurrence);
		}

		public static bool IsTaxonomyType(Type type)
		{
			return type == typeof(TaxonomyFieldType) || type == typeof(TaxonomyFieldTypeMulti);
		}

		public static bool IsImageType(Type type)
		{
			return type == typeof(Image);
		}

		public static object GetDateTime(string id, HttpRequestBase request)
		{
			return GetDateTime(id, request, "", 0);
		}

		/// <summary>
		/// Expects a month/day/year date such as 3/14/2025. int.Parse throws on any other shape.
		/// When "_hour" is posted, "_minute" must be posted too, and a "pm" marker adds 12 to hours
		/// below 12, so 3 pm becomes 15. Returns null for a blank value or the literal "Invalid
		/// Date".
		/// </summary>
		public static object GetDateTime(string id, HttpRequestBase request, string prefix, int browserTimeOffsetMinutes = 0)
		{
			if (request.Form[prefix + id] != null && request.Form[prefix + id].Trim().Length > 0
			    && request.Form[prefix + id].Trim() != "Invalid Date")
			{
				var dtFormVal = request.Form[prefix + id].Trim();
				var mdySplit = dtFormVal.Split('/');
				var month = int.Parse(mdySplit[0]);
				var day = int.Parse(mdySplit[1]);
				var year = int.Parse(mdySplit[2]);

				//SharePoint doesn't deal with seconds for column values in lists.. only Hour/Minutes
				DateTime formParseDateTime;

				if (request.Form[prefix + id + "_hour"] != null)
				{
					var hour = int.Parse(request.Form[prefix + id + "_hour"]);
					var minute = int.Parse(request.Form[prefix + id + "_minute"]);
					var ampm = request.Form[prefix + id + "_ampm"];

					if (ampm != null && ampm.ToLower().Contains("pm") && hour < 12)
					{
						hour += 12;
					}

					var userService = ObjectFactory.Resolve<IUserService>();
					var userTimeZone = userService.GetCurrentUserTimeZone();
					var webTimeZone = userService.GetWebTimeZoneInfo();

					// The user's zone is used first and the web's zone second. When neither is
					// known, the time the user entered is dropped and noon UTC on the entered day
					// is used.
					if (userTimeZone != null && webTimeZone != null)
					{
						// RELATIVE TO USER TIMEZONE
						formParseDateTime = CreateDateTimeInSpecificTimeZone(year, month, day, hour, minute, 0, 0, userTimeZone,
							webTimeZone);
					}
					else if (userTimeZone == null && webTimeZone != null)
					{
						formParseDateTime = CreateDateTimeInSpecificTimeZone(year, month, day, hour, minute, 0, 0, webTimeZone,
							webTimeZone);
					}
					else
					{
						formParseDateTime = new DateTime(year, month, day, 12, 0, 0, 0, DateTimeKind.Utc);
					}
				}
				else
				{
					// Date-only input becomes noon UTC on the given day.
					formParseDateTime = new DateTime(year, month, day, 12, 0, 0, 0, DateTimeKind.Utc);
				}
				return formParseDateTime;
			}
			return null;
		}

		/// <summary>
		/// The webTimeZone argument is not read. userTimeZone's offset is measured at the wall time
		/// taken as UTC. The wall time is returned unchanged as Local kind when the server's zone
		/// has a non-zero offset at DateTime.MinValue and either the offsets match or the hour is
		/// not 2. In every other case it is shifted by (server local offset minus user offset).
		/// Example: on a UTC server with a user at UTC-5, 09:00 gives 14:00.
		/// </summary>
		public static DateTime CreateDateTimeInSpecificTimeZone(int year, int month, int day,
			int hour, int minute, int second, int millisecond, TimeZoneInfo userTimeZone, TimeZoneInfo webTimeZone)
		{
			var localBaseOffset = System.TimeZone.CurrentTimeZone.GetUtcOffset(default(DateTime));
			//get a local reference of TZ info
			var localTimeZone = System.TimeZone.CurrentTimeZone;
			var serverTimeAsIf = new DateTime(year, month, day, hour, minute, 0, 0, DateTimeKind.Utc);
			var serverOffset = userTimeZone.GetUtcOffset(serverTimeAsIf);

			//build a local DT
			var localDateTime = new DateTime(year, month, day, hour, minute, 0, 0, DateTimeKind.Local);
			//load offsets for local TZ
			var localOffSet = localTimeZone.GetUtcOffset(localDateTime);

			if (localBaseOffset != TimeSpan.Zero && (localOffSet == serverOffset || hour != 2))
			{
				return localDateTime; //we are done
			}

			var mins = (localOffSet - serverOffset);
			return localDateTime.Add(mins);
		}

		/// <summary>
		/// Throws for a DateTime whose Kind is not Utc, and for an unknown zone id, through
		/// FindSystemTimeZoneById. Example: 15:00 UTC into a zone at +02:00 gives 17:00 with a
		/// +02:00 offset.
		/// </summary>
		public static DateTimeOffset ConvertUtcTimeToTimeZone(this DateTime dateTime, string toTimeZoneDesc)
		{
			if (dateTime.Kind != DateTimeKind.Utc)
				throw new Exception("dateTime needs to have Kind property set to Utc");

			var toTimeZonesOffset = TimeZoneInfo.FindSystemTimeZoneById(toTimeZoneDesc).GetUtcOffset(dateTime);

			// will create a DateTimeOffset but Kind will always be Unspecified
			// not going to see the correct date when used UTC methods..
			var unspecifiedKindDateTime = DateTime.SpecifyKind(dateTime.Add(toTimeZonesOffset), DateTimeKind.Unspecified);

			// we create and return new DatimeOffset since it will respect the offsets
			return new DateTimeOffset(unspecifiedKindDateTime, toTimeZonesOffset);
		}

		public static string GetPublishingUrlSelector(string id, HttpRequestBase request)
		{
			return GetPublishingUrlSelector(id, request, "");
		}

		public static string GetPublishingUrlSelector(string id, HttpRequestBase request, string prefix)
		{
			var linkUrl = request.Unvalidated[prefix + id] ?? "";
			if (!string.IsNullOrEmpty(linkUrl))
			{
				bool protocolCheck = AcceptableProtocols.Any(protocol => linkUrl.ToLower().StartsWith(protocol));
				if (!protocolCheck)
					linkUrl = "http://" + linkUrl;
			}

			var linkTitle = request.Unvalidated[prefix + id + "_title"] ?? "";
			var linkTarget = request.Unvalidated[prefix + id + "_target"] ?? "";
			var linkValue = string.Format("<a href=\"{0}\" {1}>{2}</a>", HttpUtility.HtmlAttributeEncode(linkUrl),
				linkTarget.Trim().Length > 0 ? "target=\"_blank\"" : "", HttpUtility.HtmlEncode(linkTitle));
			return linkValue;
		}

		public static string GetPublishingImage(string id, HttpRequestBase request)
		{
			return GetPublishingImage(id, request, "");
		}

		/// <summary>
		/// Reads companion inputs named with "alt-", "width-", "height-", "vmargin-", "hmargin-"
		/// and "align-" in front of the prefixed id, and encodes each one before it goes into the
		/// img tag.
		/// </summary>
		public static string GetPublishingImage(string id, HttpRequestBase request, string prefix)
		{
			var styleTemplateFormat = "margin: {0}px {1}px;";
			var alignTemplateFormat = "ALIGN=\"{0}\"";

			var imagePrefix = prefix.Length > 0 ? prefix + id : id;
			var imageLink = GetFormParameter(imagePrefix, request);
			var altText = GetFormParameter("alt-" + imagePrefix, request);
			var imageWidth = GetFormParameter("width-" + imagePrefix, request);
			var imageHeight = GetFormParameter("height-" + imagePrefix, request);
			var vMargin = GetFormParameter("vmargin-" + imagePrefix, request);
			var hMargin = GetFormParameter("hmargin-" + imagePrefix, request);
			var align = GetFormParameter("align-" + imagePrefix, request);
			var style = "";
			var alignValue = "";

			// Margins are written only when at least one side is posted, and a missing side
			// becomes 0. Example: vmargin 5 with no hmargin gives "margin: 5px 0px;".
			if (vMargin.Trim().Length > 0 || hMargin.Trim().Length > 0)
			{
				style = string.Format(styleTemplateFormat,
					vMargin.Trim().Length > 0 ? HttpUtility.HtmlAttributeEncode(vMargin) : "0",
					hMargin.Trim().Length > 0 ? HttpUtility.HtmlAttributeEncode(hMargin) : "0");
			}

			if (align.Trim().Length > 0)
			{
				alignValue = string.Format(alignTemplateFormat, HttpUtility.HtmlAttributeEncode(align));
			}

			var w = imageWidth.Length > 0 ? "width=\"" + HttpUtility.HtmlAttributeEncode(imageWidth) + "\"" : "";
			var h = imageHeight.Length > 0 ? "height=\"" + HttpUtility.HtmlAttributeEncode(imageHeight) + "\"" : "";

			var imageValue = string.Format("<img alt=\"{0}\" src=\"{1}\" {4} {5} style=\"BORDER: 0px solid; {2}\" {3}>",
				HttpUtility.HtmlAttributeEncode(altText),
				HttpUtility.HtmlAttributeEncode(imageLink), style, alignValue, w, h);
			// No image URL means an empty string is returned, not an img tag with an empty src.
			return imageLink.Trim().Length > 0 ? imageValue : "";
		}

		/// <summary>
		/// Plain substring checks on the lowercased schema XML. No XML parsing is done.
		/// </summary>
		public static bool GetAllowMulti(string xml)
		{
			return xml.ToLower().Contains("mult=\"true\"");
		}

		public static bool GetAllowFillIn(string xml)
		{
			return xml.ToLower().Contains("fillinchoice=\"true\"");
		}

		/// <summary>
		/// The subsite cookie takes precedence over the site collection cookie, and the empty-Guid
		/// string is used when neither holds a value. With the default false, only the WebId part
		/// of a piped value is returned.
		/// </summary>
		public static string GetCurrentSiteId(bool returnSiteIdWebId = false)
		{
			var subSiteId = GetSubsiteId(returnSiteIdWebId);
			var siteId = !string.IsNullOrEmpty(subSiteId) ? subSiteId : GetSiteCollectionId(false, returnSiteIdWebId);

			return !string.IsNullOrEmpty(siteId) ? siteId : Guid.Empty.ToString();
		}

		/// <summary>
		/// Returns the Subsite Id from the cookie.
		/// </summary>
		/// <param name="returnSiteIdWebId">
		/// When true, the value is returned in the SiteId_WebId format; otherwise only the WebId part is returned.
		/// </param>
		/// <returns></returns>
		public static string GetSubsiteId(bool returnSiteIdWebId = true)
		{
			var subSiteId = AppManager.Cookie.GetValue(InterChangeKeys.SubSiteId);

			return returnSiteIdWebId ? subSiteId : GetWebIdFromPipedFormat(subSiteId);
		}

		/// <summary>
		/// Returns the SiteId and WebId in format SiteId_WebId from Cookie
		/// </summary>
		/// <returns></returns>
		public static string GetPipedSiteIdWebId()
		{
			var subSiteId = AppManager.Cookie.GetValue(InterChangeKeys.SubSiteId);

			return !string.IsNullOrEmpty(subSiteId) ? subSiteId : GetSiteCollectionId(false, true);
		}

		/// <summary>
		/// Returns the root sit Id and WebId in format SiteId_WebId from Cookie
		/// </summary>
		/// <returns></returns>
		public static string GetPipedSiteIdWebIdForRoot()
		{
			return GetSiteCollectionId(false, true);
		}

		/// <summary>
		/// Returns the Id of the current site i.e. sitecollection if subsite is null, sitecollection_subsite if subsite exists in SharePoint
		/// </summary>
		/// <returns></returns>
		public static string GetPipedSiteIdWebIdForCurrentSite()
		{
			return GetCurrentSiteId(true);
		}

		/// <summary>
		/// Returns the given id in SiteId_WebId format, using the SiteId of the current site when it is not piped yet
		/// </summary>
		/// <param name="pipedIdOrWebId"></param>
		/// <returns></returns>
		public static string GetPipedFormatSiteIdWebId(string pipedIdOrWebId)
		{
			// An id that already contains PipeChar is returned unchanged. Otherwise the SiteId of
			// the current piped id is put in front of it.
			if (pipedIdOrWebId.Contains(PipeChar))
			{
				return pipedIdOrWebId;
			}

			var siteId = GetSiteIdFromPipedFormat(GetPipedSiteIdWebId());

			return GetPipedFormatSiteIdWebId(siteId, pipedIdOrWebId);
		}

		/// <summary>
		/// Returns the SiteCollectionId from the cookie.
		/// </summary>
		/// <param name="returnNull">When true, null is returned if no id is stored; otherwise an empty Guid</param>
		/// <param name="returnSiteIdWebId">When true, the stored value is returned as is. When false, with the piped form i.e. SiteId_WebId, the WebId part is returned</param> 
		/// <returns></returns>
		public static string GetSiteCollectionId(bool returnNull = false, bool returnSiteIdWebId = false)
		{
			var siteId = AppManager.Cookie.GetValue(InterChangeKeys.SiteCollectionId);
			// A missing cookie gives null or the empty-Guid string. That string has no PipeChar,
			// so the later split leaves it whole.
			siteId = (siteId == null) ? (returnNull ? null : Guid.Empty.ToString()) : siteId;
			return returnSiteIdWebId ? siteId : GetWebIdFromPipedFormat(siteId);
		}

		public static void SetSiteCollectionId(string siteCollectionId)
		{
			Log.Debug("Setting Cookie[InterChangeKeys.SiteCollectionId] BaseService.SetSiteCollectionId(" + siteCollectionId + ")");
			AppManager.Cookie.SetValue(InterChangeKeys.SiteCollectionId, siteCollectionId);
		}

		public static void SetSubsiteId(string subsiteId)
		{
			AppManager.Cookie.SetValue(InterChangeKeys.SubSiteId, subsiteId);
		}

		public static string GetWebIdFromPipedFormat(string siteIdOrWebId)
		{
			// Returns the last segment, so "S_W" gives "W", a value with no separator is returned
			// whole, and null stays null.
			return siteIdOrWebId?.Split(PipeChar)[siteIdOrWebId.Split(PipeChar).Length - 1];
		}

		public static string GetSiteIdFromPipedFormat(string siteIdOrWebId)
		{
			return siteIdOrWebId?.Split(PipeChar)[0];
		}

		/// <summary>
		/// Braces are removed from the site id only, so "{S}" and "W" give "S_W".
		/// </summary>
		public static string GetPipedFormatSiteIdWebId(string siteId, string webId)
		{
			return string.Format("{0}{1}{2}", siteId.Replace("{", "").Replace("}", ""), PipeChar, webId);
		}

		/// <summary>
		/// Determines for the call stack method name and returns
		/// eg: In the Caller pass: Zenlatro.Interchange.Web.Services.SingleSignOnService.SignIn() in file SingleSignOnService.cs at line # 29
		/// </summary>
		public static string GetCallerDetails()
		{
			// Returns one line for each of up to five frames above this method, in the form
			// Type.Method in file X at line # N.
			var frames = (new StackTrace()).GetFrames().ToList();
			//this'll skip the first entry which is the call to this method, and grab the next five method
			var callerFrames = frames.Skip(1).Take(5);
			var sb = new StringBuilder();
			foreach (var frame in callerFrames)
			{
				var methodbase = frame.GetMethod();
				var methodname = methodbase?.ReflectedType?.FullName;
				var name = methodbase?.Name;
				var linenumm = frame.GetFileLineNumber();
				var filename = frame.GetFileName();
				sb.AppendLine($"{methodname}.{name} in file {filename} at line # {linenumm}");
			}

			return sb.ToString();
		}

		/// <summary>
		/// A missing form key gives an empty string, so callers can Trim and measure the value
		/// without null checks.
		/// </summary>
		private static string GetFormParameter(string paramName, HttpRequestBase request)
		{
			var returnVal = "";
			if (request.Form[paramName] != null) returnVal = request.Form[paramName];
			return returnVal;
		}

		/// <summary>
		/// Returns the text of the last Default, DefaultFormulaValue or DefaultFormula child,
		/// because later matches overwrite earlier ones. It returns an empty string when the XML
		/// does not parse or has no such child.
		/// </summary>
		public static string GetDefaultSchemaValue(string schemaXml)
		{
			var defaultValue = "";
			var doc = XElementExtensions.TryParse(null, schemaXml);
			if (doc == null) return defaultValue;
			foreach (var node in doc.Nodes())
			{
				var el = XElement.Parse(node.ToString());
				if (el.Name.LocalName.Equals("Default"))
				{
					defaultValue = el.Value;
				}

				if (el.Name.LocalName.Equals("DefaultFormulaValue") || el.Name.LocalName.Equals("DefaultFormula"))
				{
					defaultValue = el.Value;
				}
			}

			return defaultValue;
		}

		public static string GetFieldValue(string schemaXml, string fieldName)
		{
			var value = "";
			var doc = XElementExtensions.TryParse(null, schemaXml);
			if (doc == null) return value;
			// "default" in any casing reads the Default child element. Any other name is looked
			// up, case-sensitively, as an attribute on the root element.
			if (fieldName.Equals("default", StringComparison.InvariantCultureIgnoreCase))
			{
				if (doc.Element("Default") != null)
				{
					var element = doc.Element("Default");
					if (element != null) value = element.Value;
				}
			}
			else
			{
				foreach (var attr in doc.Attributes())
				{
					if (attr.Name == fieldName)
					{
						value = attr.Value;
						break;
					}
				}
			}

			return value;
		}

		/// <summary>
		/// Versions come from the given file's version resource, or from app settings when no file
		/// is given. Any failure, such as a missing file, is logged, and an empty dictionary is
		/// returned.
		/// </summary>
		public static Dictionary<string, string> GetVersions(string fromFile = "")
		{
			var result = new Dictionary<string, string>();
			try
			{
				string ProductVersion;
				string FileVersion;

				if (!string.IsNullOrEmpty(fromFile))
				{
					var info = FileVersionInfo.GetVersionInfo(fromFile);
					ProductVersion = info.ProductVersion;
					FileVersion = info.FileVersion;
				}
				else
				{
					ProductVersion = AppSettings.ProductVersion;
					FileVersion = AppSettings.FileVersion;
				}

				result.Add("ProductVersion", ProductVersion);
				result.Add("FileVersion", FileVersion);
			}
			catch (Exception exception)
			{
				Log.Error(exception);
			}

			return result;
		}

		/// <summary>
		/// The whole path is lowercased before it is tested. The static origin prefix is added only
		/// when it does not already appear somewhere in the path.
		/// </summary>
		public static string GetOriginPath(string path)
		{
			if (string.IsNullOrEmpty(path)) return path;
			path = path.ToLower();
			return path.Contains(AppSettings.StaticOriginPath) ? path : (AppSettings.StaticOriginPath + path);
		}

		/// <summary>
		/// Only the lowercased file-name part of the path is kept.
		/// </summary>
		public static string GetSalt(string fullPath)
		{
			return Path.GetFileName(fullPath.ToLower());
		}

		/// <summary>
		/// The piped SiteId_WebId with every hyphen removed.
		/// </summary>
		public static string GetApplicationKey()
		{
			return GetPipedSiteIdWebId().Replace("-", "");
		}

		/// <summary>
		/// Key shape is prefix:login:actionResult, so each user gets a separate entry under the
		/// same prefix.
		/// </summary>
		public static string GetActionResultKey(string prefix)
		{
			var userService = ObjectFactory.Resolve<IUserService>();
			return (prefix + ":" + userService.GetCurrent().LoginName + ":actionResult");
		}

		
		/// <summary>
		/// Entry lifetime is AppSettings.ShortIntervalForCache, counted in minutes.
		/// </summary>
		public static void CacheForShortDuration(string key, string value)
		{
			AppManager.Caching.Add(key, value, TimeSpan.FromMinutes(AppSettings.ShortIntervalForCache), false);
		}

		public static string GetUniqueCacheKey(string prefix, string suffix)
		{
			var userService = ObjectFactory.Resolve<IUserService>();
			// Key shape is prefix:login:siteAddress:suffix. It resolves the site address on each
			// call, so the same user gets distinct keys on different sites.
			return (prefix + ":" + userService.GetCurrent().LoginName + ":" + ResolveSiteAddress() + ":" + suffix);

		}
		//If not sent as param, determine the value
		public static string ResolveSiteAddress(string siteAddress = "", bool includeConfig= true)
		{
			// Precedence, first non-empty wins: the argument, then the selectedSiteCollection
			// cookie, then the context config SiteAddress, then the tenant SharePointUri. In OAuth
			// mode only, a Base64-decoded cookie value is the last fallback.
			if (!string.IsNullOrEmpty(siteAddress)) return siteAddress;
			var selectedSiteCollection = AppManager.Cookie.GetValue("selectedSiteCollection");
			siteAddress = string.IsNullOrWhiteSpace(selectedSiteCollection)
				? ObjectFactory.GetContext(includeConfig).Config.SiteAddress
				: selectedSiteCollection;
			siteAddress = string.IsNullOrEmpty(siteAddress)
				? AppSettings.GetTenantConfig(null, false).SharePointUri
				: siteAddress;
			if (AppSettings.OAuthMode(null))
			{
				siteAddress = string.IsNullOrEmpty(siteAddress)
					? Zenlatro.Common.Utilities.CommonUtility.Base64Decode(
						AppManager.Cookie.GetValue(AppSettings.OAuth.SiteUrl))
					: siteAddress;
			};

			

			return siteAddress;
		}

		public static bool IsSubSite()
		{
			var subSiteId = Zenlatro.Common.AppManager.Cookie.GetValue(InterChangeKeys.SubSiteId);
			// A non-blank subsite cookie is the only test.
			return !string.IsNullOrWhiteSpace(subSiteId);
		}

		/// <summary>
		/// Returns true if the site collection is modern
		/// </summary>
		/// <returns>Is modern enabled or disabled</returns>
		public static bool IsModernSite()
		{
			var siteWebTemplateKey = InterChangeKeys.GetSiteWebTemplate(GetPipedSiteIdWebIdForRoot());
			var format = AppManager.SessionState.Get<string>(siteWebTemplateKey);

			// The ForceSitesAsModern setting overrides the session value. Otherwise only the exact
			// web template "SITEPAGEPUBLISHING" counts as modern, and a missing session value
			// gives false.
			if (AppSettings.ForceSitesAsModern)
			{
				return true;
			}
			if (format == null)
			{
				return false;
			}
			else if (format == "SITEPAGEPUBLISHING")
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// Determines whether is the application is running under SCMD 1:0:0
		/// </summary>
		/// <returns></returns>
		public static bool IsCentralSite()
		{
			var siteCollectionModeKey = InterChangeKeys.GetSiteCollectionMode(GetPipedSiteIdWebIdForRoot());
			var format = AppManager.SessionState.Get<string>(siteCollectionModeKey);
			if (format == null)
			{
				return false;
			}
			else
			{
				// The session value holds three colon-separated booleans, with central first. For
				// example, "true:false:false" marks a central site. Convert.ToBoolean throws on
				// any other text.
				var split = format.Split(':');
				return Convert.ToBoolean(split[0]);
			}
		}

		/// <summary>
		/// Determines whether is the application is running under SCMD 0:1:0
		/// </summary>
		/// <returns></returns>
		public static bool IsDeliverySite()
		{
			var siteCollectionModeKey = InterChangeKeys.GetSiteCollectionMode(GetPipedSiteIdWebIdForRoot());
			var format = AppManager.SessionState.Get<string>(siteCollectionModeKey);
			if (format == null)
			{
				return false;
			}
			else
			{
				var split = format.Split(':');
				// The second flag of the same colon-separated mode string marks delivery.
				return Convert.ToBoolean(split[1]);
			}
		}
		/// <summary>
		/// Determines whether is the application is running under SCMD 0:0:1
		/// </summary>
		/// <returns></returns>
		public static bool IsLegacySite()
		{
			var siteCollectionModeKey = InterChangeKeys.GetSiteCollectionMode(GetPipedSiteIdWebIdForRoot());
			var format = AppManager.SessionState.Get<string>(siteCollectionModeKey);
			if (format == null)
			{
				return false;
			}
			else
			{
				var split = format.Split(':');
				// The third flag of the same colon-separated mode string marks legacy, so the
				// value needs all three parts.
				return Convert.ToBoolean(split[2]);
			}
		}

		public static bool IsValidSiteCollectionMode()
		{
			// True when any one of the four checks holds. A missing mode value therefore yields
			// true only for a forced or modern site.
			return (IsModernSite() || IsCentralSite() || IsDeliverySite() || IsLegacySite());
		}

		public static string GetAssetLibraryName()
		{
			
			// The library name depends only on the modern-site test above.
			if (IsModernSite())
			{
				return "Zenlatro Library";
			}
			else
				return "Style Library";
		}
		public static bool NeedsRefreshSiteCollectionMode()
		{
			var siteCollectionModeKey = InterChangeKeys.GetSiteCollectionMode(GetPipedSiteIdWebIdForRoot());
			var siteCollectionMode = AppManager.SessionState.Get<string>(siteCollectionModeKey);
			var siteWebTemplateKey = InterChangeKeys.GetSiteWebTemplate(GetPipedSiteIdWebIdForRoot());
			var siteWebTemplate = AppManager.SessionState.Get<string>(siteWebTemplateKey);
			// True when either cached value is missing for the root site, so one missing value is
			// enough to ask for a reload.
			return (siteCollectionMode == null || siteWebTemplate == null);
		}

		public static void SetSpCurrentSiteUrl(IBaseService svc,string defaultUrl = "" )
		{
			// Replaces the service's current site URL with the central site URL resolved from
			// configuration. defaultUrl is handed on to that resolver.
			svc.SpCurrentSiteUrl = ObjectFactory.Resolve<IConfigurationService>().ResolveCentralSiteUrl(defaultUrl);
		}

		public static string GetDataFromStreamAsString(string path)
		{
			
			string value = null;
			// Returns null when the file does not exist, not an empty string.
			if (File.Exists(path))
			{
				using (var configJson = File.OpenText(path))
				{
					value = configJson.ReadToEnd();
				}
			}

			return value;
		}
		public static JObject GetDataFromStream(string path)
		{
			var returnVar = new JObject();
			if (File.Exists(path))
			{
				using (var configJson = File.OpenText(path))
				{
					using (var configReader = new JsonTextReader(configJson))
					{
						// A missing file gives an empty JObject. A file whose root is not a JSON
						// object fails this cast.
						returnVar = (JObject)JToken.ReadFrom(configReader);
					}
				}
			}
			return returnVar;
		}

		public static List<string> GetDeliverySiteListFromCentralSite()
		{
			var deliverySiteList = new List<string>();
			try
			{
				// The stored value is expected to be a JSON array of strings, and an empty value
				// gives an empty list. Errors are logged and then rethrown to the caller.
				var json = ObjectFactory.Resolve<IConfigurationService>().GetDssKey(CoreUtility.GetPipedSiteIdWebId(), InterChangeKeys.DeliverySitesInCentralConfig); 
					
				if (!string.IsNullOrEmpty(json))
				{
					return JsonConvert.DeserializeObject<List<string>>(json);
				}
				return deliverySiteList;
				
			}
			catch (Exception e)
			{
				Log.Error("GetDeliverySiteListFromCentralSite => " + e.Message);
				throw;
			}
		}

		//Validate and sanitize urls for banners ..should also be used by the authoring UI
		public static string ValidateStaticUrlFieldExpression(string fieldValue)
		{
			var regex = new Regex("[^a-zA-Z0-9]");
			var regex1 = new Regex("-{2,}");
			// Each character that is not an ASCII letter or digit becomes "-", and runs of hyphens
			// are then collapsed. Example: "Summer Sale!!" becomes "Summer-Sale--", then
			// "Summer-Sale-".
			fieldValue = regex.Replace(fieldValue, "-");
			fieldValue = regex1.Replace(fieldValue, "-");
			return fieldValue;
		}
	}
}

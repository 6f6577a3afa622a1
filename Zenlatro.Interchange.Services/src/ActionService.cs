using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities.Action;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace Zenlatro.Interchange.Services
{
  /// <summary>
  /// Service methods for Action Operations
  /// </summary>
  public class ActionService : BaseService, IActionService
  {
    public async Task<List<ActionResultMessage>> Execute(Interchange.Core.Entities.Action.Action action)
    {
      List<ActionResultMessage> msgList = new List<ActionResultMessage>();

      //exclude list determines fields not sent to / used for list maintenance (search contains this field).
      List<string> excludeList = new List<string> { "app", CoreUtility.SystemField("ListName"), "ID" };

      string itemId = this.GetFieldValue("ID", action);

      switch (action.Name)
      {
        case "Save":
                    
          string listName = this.GetFieldValue(CoreUtility.SystemField("ListName"), action);
                    
          // Without a list name nothing is saved and no message is returned for this action.
          if (!string.IsNullOrWhiteSpace(listName))
          {
            List<ItemField> updateFields = action.Fields.FindAll(x => !excludeList.Contains(x.Name));
            if (string.IsNullOrWhiteSpace(itemId))
            {
              // New items are added with all fields, exclude list included; only updates and
              // publishes filter them out.
              await this.ContentTypeServiceInstance.Add(listName, action.Fields);
              var messages = new Dictionary<ActionResultType, string> { { ActionResultType.Success, "Your content has been saved." } };
              msgList.Add(new ActionResultMessage { Name = "Success", Messages = messages, ResponseData = action.Fields });
            }
            else
            {
              
              await this.ContentTypeServiceInstance.Update(listName, itemId, updateFields);
              var messages = new Dictionary<ActionResultType, string> { { ActionResultType.Success, "Your content has been updated." } };
              msgList.Add(new ActionResultMessage { Name = "Success", Messages = messages, ResponseData = updateFields });

            }
          }

          break;

        case "SaveFile":
          string libraryName = "";

          var libraryNameField = action.Fields.FirstOrDefault(x => x.Name == CoreUtility.SystemField("ListName"));
          //library name field in "id" for picked site, approve site doesn't have this field. 
          //incoming library name is for target site.
          if (libraryNameField != null)
            libraryName = libraryNameField.Value.ToString();

                    var fileField = action.Fields.FirstOrDefault(x => x.Id == "FileLeafRef");
                    if (fileField != null)
                    {
            
            //Document were uploaded, fileField Value contains a HttpPostedFileWrapper
            bool errorThrown = false;

            // The cast holds because DecisionService picks SaveFile only when this value is not a
            // string; any other non-string type throws here.
            var wrapper = (HttpPostedFileWrapper)fileField.Value;

            //cut off file location, iPad, and other devices prepend file with file location.
            var fileName = wrapper.FileName.IndexOf("\\") > -1 ? wrapper.FileName.Substring(wrapper.FileName.LastIndexOf('\\') + 1) : wrapper.FileName;

            var fileInputStream = wrapper.InputStream;

            bool overwriteFile = false;
            var overwriteField = action.Fields.FirstOrDefault(x => x.Name == "overwriteFile");
            if (overwriteField != null)
            {
              // Any value other than "true" (any case) leaves overwrite off; a null value throws.
              if (overwriteField.Value.ToString().Equals("true", StringComparison.InvariantCultureIgnoreCase))
                overwriteFile = true;
            }
            try
            {
              bool isPublishAction = false;
              bool isFileType = false;

              //Published flag for document library uploads is always false. 
              //When we are uploading a document un-published flag must be saved
              //Need to pick off UserAction save, submit or publish from QS string
              string userAction = HttpContext.Current.Request["action"];
              // The query string "action" must be present; a missing value throws here.
              if (userAction.Equals("save", StringComparison.InvariantCultureIgnoreCase))
              {
                //we are saving so we want to set published flag depending on what user set "false" for new and existing
                isPublishAction = false;
              }
              else
              {
                //we are not saving (save and close / save and new we want to set publish depending on what / how user set publish flag, set flag to true
                //then this works for publish and submit operations
                if (string.IsNullOrEmpty(itemId))
                {
                  // Only new uploads made by a non-save request are flagged published and get
                  // their file type from the extension; existing items keep both flags false.
                  isPublishAction = true;

                  //set flag for new upload call to set flag to pick up file type from file extension (add doesn't know about field names, it uses list names a field name)
                  isFileType = true;
                }
              }

              // Upload is not awaited here, so its errors reach the catches below only if it
              // throws synchronously.
              this.ContentTypeServiceInstance.Upload(libraryName, fileName, action.Fields, fileInputStream, overwriteFile, isPublishAction, isFileType);
            }
            catch (AuthorFileIsCheckedOut ex)
            {
              errorThrown = true;
              // A checked-out error with other wording is swallowed with no message, yet still
              // stops the success message.
              if (ex.Message.Contains(" is checked out for editing by "))
              {
                var messages = new Dictionary<ActionResultType, string> { { ActionResultType.Error, ex.Message } };
                msgList.Add(new ActionResultMessage { Name = "File Checked Out", Messages = messages });
              }
            }
            catch (AuthorFileTypeBlocked ex)
            {
              errorThrown = true;
              if (ex.Message.Contains("The following file(s) have been blocked"))
              {
                var messages = new Dictionary<ActionResultType, string> { { ActionResultType.Error, ex.Message } };
                msgList.Add(new ActionResultMessage { Name = "Blocked File Type", Messages = messages });
              }
              else
              {
                Zenlatro.Logging.TraceEvents.Log.Error(ex.ToString());
                // Unrecognised blocked-type errors are logged and rethrown to end the whole
                // request.
                throw;
              }                        
            }
            catch (AuthorFileExists ex)
            {
              errorThrown = true;

              var messages = new Dictionary<ActionResultType, string> { { ActionResultType.Error, ex.Message } };
              msgList.Add(new ActionResultMessage { Name = "File Exists", Messages = messages });
            }

            if(string.IsNullOrWhiteSpace(itemId))
            {
              // New uploads send the fields back even when the upload failed.
              msgList.Add(new ActionResultMessage { ResponseData = action.Fields });
            }

                      if (!errorThrown)
                      {
                          var messages = new Dictionary<ActionResultType, string> { { ActionResultType.Success, "Your content has been saved." } };
                          msgList.Add(new ActionResultMessage { Name = "Success", Messages = messages });
                      }

                    }

          break;

        // Submit actions also land here only if their name is "Publish"; an action named "Submit"
        // matches no case and returns no messages.
        case "Publish":
          // With no item ID nothing is published, but a success message is still returned.
          if (!string.IsNullOrEmpty(itemId))
          {
            List<ItemField> publishFields = action.Fields.FindAll(x => !excludeList.Contains(x.Name));
            await this.ContentTypeServiceInstance.Publish(this.GetFieldValue(CoreUtility.SystemField("ListName"), action), itemId, publishFields);
          }

          var publishMessages = new Dictionary<ActionResultType, string>
          {
            { ActionResultType.Success, "Your content has been " + (action.Name == "Publish" ? "published" : "submitted") + "." }
          };
          msgList.Add(new ActionResultMessage { Name = "Success", Messages = publishMessages, ResponseData = action.Fields });

          break;
      }

      return msgList;
    }

    /// <summary>
    /// Returns "" when the field is absent; a present field with a null value throws.
    /// </summary>
    protected string GetFieldValue(string fieldName, Interchange.Core.Entities.Action.Action action)
    {
      string value = "";

      ItemField listNameField = action.Fields.FirstOrDefault(x => x.Name == fieldName);
      if (listNameField != null)
        value = listNameField.Value.ToString();

      return value;
    }

    /// <summary>
    /// Loop thru and execute all actions in list.  Ignore actions that are not a save, file save or publish.
    /// </summary>
    /// <param name="actionList"></param>
    /// <returns></returns>
    public List<ActionResultMessage> Execute(List<Interchange.Core.Entities.Action.Action> actionList)
    {
      List<ActionResultMessage> messageList = new List<ActionResultMessage>();

      foreach (Interchange.Core.Entities.Action.Action action in actionList)
      {
        // Each action runs on a pool thread, which has no HttpContext, so SetHttpContext must run
        // first for Upload's use of HttpContext.Current.Request.
        Task<List<ActionResultMessage>> actionTask = Task.Run<List<ActionResultMessage>>(async () =>
        {
          this.SetHttpContext();
          return await Execute(action);
        });

        // Result blocks until the action ends, so actions run one after another in list order; a
        // failure surfaces wrapped in an AggregateException and stops the rest.
        messageList.AddRange(actionTask.Result);
      }
      
      return messageList;
    }

  }
}

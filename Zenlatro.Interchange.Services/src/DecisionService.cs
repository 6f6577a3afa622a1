using Zenlatro.Interchange.Core.Entities.Action;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Interchange.Services
{
  /// <summary>
  /// Service methods for Decision Operations
  /// </summary>
  public class DecisionService : BaseService, IDecisionService
  {
    
    /// <summary>
    /// Evaluate entered information to determine next series of actions
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public List<Interchange.Core.Entities.Action.Action> Evaluate(Item input)
    {
      List<Interchange.Core.Entities.Action.Action> actionList = new List<Interchange.Core.Entities.Action.Action>();

      ParseActions(input, ref actionList);

      return actionList;
    }

    /// <summary>
    /// First step in the decision process checks for fields named app, publish or submit.
    /// For each such field an action is built from the passed in fields.
    /// </summary>
    /// <param name="input"></param>
    /// <param name="actionList"></param>
    private void ParseActions(Item input, ref List<Interchange.Core.Entities.Action.Action> actionList)
    {
      foreach(ItemField field in input.Fields)
      {
        // Only fields named app, publish or submit (any case) start an action; one submit may
        // yield several actions, in field order.
        if (!IsAction(field.Name))
          continue;
  
        //Use top field name (app, publish, submit) to build the action from the passed in fields.
        Interchange.Core.Entities.Action.Action action = GetAction(field.Name, input.Fields);
        if (action != null)
          actionList.Add(action);
      }
    }

    private static bool IsAction(string fieldName)
    {
      return fieldName.ToLower() == "app" || fieldName.ToLower() == "publish" || fieldName.ToLower() == "submit";
    }

    /// <summary>
    /// Convert the incoming item to an Action Class.
    /// </summary>
    /// <param name="fieldName"></param>
    /// <param name="fieldList"></param>
    private Interchange.Core.Entities.Action.Action GetAction(string fieldName, List<ItemField> fieldList)
    {
      // First matches the name with case-sensitive comparison, so a field that IsAction accepted
      // as "App" still resolves only to itself; First throws if nothing matches.
      ItemField currentField = fieldList.First(x => x.Name.Equals(fieldName, StringComparison.InvariantCulture));

      Interchange.Core.Entities.Action.Action action = null;

      Interchange.Core.Entities.App app = null;

      string appId = "";

      bool isValidUserAction;


      switch (fieldName.ToLower())
      {
        case "app":
          appId = currentField.Value.ToString();
          app = AppServiceInstance.GetItemFromListId(appId);

          action = new Interchange.Core.Entities.Action.Action()
          {
            Name="Save",
            Fields = GetValidatedFields(fieldList, app)
          };

          var fileNameField = action.Fields.FirstOrDefault(x => x.Id == "FileLeafRef");
          // A file name field whose value is not a string means a posted file came in, so the save
          // becomes a file upload; this assumes the value is not null.
          if (fileNameField != null && fileNameField.Value.GetType() != typeof(string))
          {
            action.Name = "SaveFile";
          }

          action.Fields.Add(new ItemField(CoreUtility.SystemField("ListName"), GetListName(app)));
          break;

        case "publish":
        case "submit":
          // Publish and submit run only when the value is a real bool true; a "true" string or
          // null yields no action.
          isValidUserAction = (currentField.Value is bool) ? (bool)currentField.Value : false;
          if (!isValidUserAction)
            break;

          action = new Interchange.Core.Entities.Action.Action()
          {
            Name = fieldName.ToLower() == "publish" ? "Publish" : "Submit",
            Fields = fieldList.GetRange(0, fieldList.Count)
          };

          // Assumes the form also carries an "app" field; without it FirstOrDefault returns null
          // and this throws.
          appId = action.Fields.Where(p => p.Name == "app").FirstOrDefault().Value.ToString();
          app = AppServiceInstance.GetItemFromListId(appId);

          action.Fields.Add(new ItemField(CoreUtility.SystemField("ListName"), GetListName(app)));

          break;
      }

      return action;
    }

    /// <summary>
    /// Copy the passed in fields and make sure date values have a proper data type
    /// (if date is not entered make it a null value instead of an empty value)
    /// </summary>
    /// <param name="fieldList"></param>
    /// <param name="app"></param>
    /// <returns></returns>
    private List<ItemField> GetValidatedFields(List<ItemField> fieldList, Interchange.Core.Entities.App app)
    {
      // GetRange makes a new list, so nulling dates below changes the shared ItemField objects but
      // adding fields affects only this copy.
      List<ItemField> actionFields = fieldList.GetRange(0, fieldList.Count);

      TemplateItem metadata = AppServiceInstance.GetFields(app);
      for (var i = actionFields.Count - 1; i >= 0; i--)
      {
        var field = actionFields[i];
        TemplateField templateField = metadata.Fields.FirstOrDefault(x => x.Id == field.Name);
        //check for null value and make it a real null value instead off an empty string
        if (templateField != null)
        {

          // Blank date strings become null so the list stores an empty date instead of failing to
          // parse "".
          if ((templateField.Type == typeof(DateTime) || templateField.Type == typeof(Interchange.Core.Entities.Types.DateTime)) && field.Value != null &&
              string.IsNullOrWhiteSpace(field.Value.ToString()))
            field.Value = null;
        }

      }

      return actionFields;
    }
  }
}

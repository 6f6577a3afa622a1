using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;
using Zenlatro.Common.Interfaces.Rest;
using System.Diagnostics.CodeAnalysis;

namespace Zenlatro.Common.Entities.TeamProcess;

/// <summary>
/// Defines task-specific content to display in the TaskToDisplay Widget
/// </summary>
public class ProcessTaskContent : IValidatable
{
    /// <summary>
    /// Assigned to WorkingMessage before validation; this value sets its length limit.
    /// </summary>
    public const uint MaxTextLength = 0;

    /// <summary>
    /// The actual text to display when task is started...
    /// - which gets posted to clientPostMessage instead of the graphql first directive
    /// </summary>
    public TextTranslations? WorkingMessage { get; set; }

    /// <summary>
    /// The actual widget to display when task is started...
    /// - which gets posted to clientPostMessage instead of the graphql first directive
    /// ignored if WorkingMessage above is set
    /// </summary>
    public IdName? WidgetInstance { get; set; }

    /// <summary>
    /// The actual text to display when task is completed...
    /// - which gets posted to clientPostMessage instead of the graphql first directive
    /// ignored if WorkingMessage above is set
    /// </summary>
    public TextTranslations? CompletedMessage { get; set; }

    public ValidationResponse Validate(string prefix = "")
    {
        var vr = new ValidationResponse();
        // Only the first non-null of WorkingMessage and WidgetInstance is validated;
        // CompletedMessage is never validated.
        if (WorkingMessage != null)
        {
            WorkingMessage.MaxTextLength = MaxTextLength;
            vr.CheckValid(prefix + "MultilingualText", WorkingMessage);
            return vr;
        }
        if (WidgetInstance != null)
        {
            vr.CheckValid(prefix + nameof(WidgetInstance), WidgetInstance);
            return vr;
        }
        return vr;
    }

    public bool IsEmpty()
    {
        // Any widget instance makes the content non-empty, whatever the messages hold.
        if (WidgetInstance != null) return false;
        return (WorkingMessage == null || WorkingMessage.IsEmpty()) &&
               (CompletedMessage == null || CompletedMessage.IsEmpty());
    }
}

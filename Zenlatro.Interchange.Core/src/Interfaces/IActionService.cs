/*
 * IAction exposes a list of item fields, and IActionService runs either a whole list of actions
 * synchronously or one action asynchronously, both returning a list of result messages.
 */
using Zenlatro.Interchange.Core.Entities.Action;
using Zenlatro.Interchange.Core.Entities.Item;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IAction
    {
        List<ItemField> Fields { get; set; }
      
    }

    public interface IActionService : IBaseService
    {
        List<ActionResultMessage> Execute(List<Entities.Action.Action> actionList);

        Task<List<ActionResultMessage>> Execute(Entities.Action.Action action);
    }
}

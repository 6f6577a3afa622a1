/*
 * Declares a service contract, extending IBaseService, whose one method turns a single Item into a
 * list of Action objects.
 */
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Action;
using Zenlatro.Interchange.Core.Entities.Item;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IDecisionService : IBaseService
    {
        List<Action> Evaluate(Entities.Item.Item input);
    }
}

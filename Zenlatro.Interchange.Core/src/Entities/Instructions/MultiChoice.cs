/*
 * Choice field that adds no members; only its type sets it apart from Choice.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class MultiChoice : Choice
    {
    }
}

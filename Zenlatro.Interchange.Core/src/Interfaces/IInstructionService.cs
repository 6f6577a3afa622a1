/*
 * Declares create, edit, delete and query operations for Instruction records. List queries take a
 * CamlQueryCriteria, while single reads go by title and deletes go by instruction name.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Interchange.Core.Entities.Instructions;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IInstructionService : IBaseService
    {
        void CreateInstruction(Instruction instruction, bool isHidden, string orderFields);
        void Delete(string instructionName);
        List<Instruction> GetList(CamlQueryCriteria criteria);
        Instruction GetItem(string title);
        /// <summary>
        /// Unlike CreateInstruction, editing adds an updateSpList flag before the hidden and
        /// field-order arguments.
        /// </summary>
        void EditInstruction(Instruction instruction, bool updateSpList, bool isHidden, string orderFields);
        string CheckInstructionSet();
    }
}

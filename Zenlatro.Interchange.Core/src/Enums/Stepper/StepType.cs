/*
 * Byte-sized step kinds: Task 0, Group 1, SubGroup 2.
 */
namespace Zenlatro.Interchange.Core.Enums.Stepper
{
    public enum StepType : byte
    {
        Task = 0,
        Group,  
        SubGroup  
    }
}

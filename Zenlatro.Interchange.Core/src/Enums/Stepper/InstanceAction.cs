/*
 * Byte-sized instance actions: Create 0, Complete 1, Cancel 2.
 */
namespace Zenlatro.Interchange.Core.Enums.Stepper
{
    public enum InstanceAction : byte
    {
        Create = 0,
        Complete,
        Cancel
    }
}

/*
 * Pairs a process type, held as a plain int, with an unsigned task count.
 */
namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessTypeTaskCount
    {
        public ProcessTypeTaskCount()
        {
        }
        public int ProcessType { get; set; }
        public uint TaskCount { get; set; }
    }
}

/*
 * Plain record of one comment on a submission: its text, its author, and its date kept as a
 * string.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class Comment
    {
        public string Description { get; set; }
        public string Author { get; set; }
        public string Date { get; set; }
    }
}

/*
 * Serializable request carrying an app identifier and an item identifier as strings.
 */
using System;

namespace Zenlatro.Interchange.Core.Entities

{
    [Serializable]
    public class CommentRequest
    {
        public string AppId { get; set; }

        public string ItemId { get; set; }
    }
}

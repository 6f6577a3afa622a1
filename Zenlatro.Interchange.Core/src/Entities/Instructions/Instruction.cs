/*
 * Serializable form instruction: id, name, field order, a hidden flag and a list of field
 * categories. It can be deep-copied through Clone.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.IO;

    [Serializable]
    [DataContract]
    public class Instruction : ICloneable
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string OrderFields { get; set; }
        [DataMember] public bool IsHidden { get; set; }
        [DataMember] public List<InstructionCategory> CategoryList { get; set; }

        /// <summary>
        /// Deep copy made by binary-serializing the whole object graph to memory and reading it
        /// back, so the copy shares no lists or fields with the source object. Every reachable type
        /// must carry [Serializable], including each BaseField subclass in the categories, or
        /// Serialize throws.
        /// </summary>
        public object Clone()
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                // Rewinds the stream so Deserialize reads from the start of what was just written.
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }
    }
}

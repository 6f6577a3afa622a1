/*
 * Interchange item: a typed, titled record with several ids, a parent app and a list of field
 * values. It can be deep-copied through serialization.
 */
namespace Zenlatro.Interchange.Core.Entities.Item
{
    using Zenlatro.Interchange.Core.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.IO;

    [Serializable]
    public class Item : Entity<Item>, IItem, ICloneable
    {
        public Item()
        {
            Fields = new List<ItemField>();
        }

        public Item(bool defaults) : base(defaults)
        {
        }

        public ItemType Type { get; set; }
        public string Title { get; set; }
        public string UniqueId { get; set; }
        public int Id { get; set; }
        public System.Int32 AkId { get; set; }
        public System.Int32 AkLanguageId { get; set; }
        public System.String AkLanguageCode { get; set; }
        public int WorkflowItemId { get; set; }
        public App ParentApp { get; set; }

        /// <summary>
        /// Deep copy through BinaryFormatter. The whole graph is written to memory and read back,
        /// including ParentApp and every ItemField with its Value, so every reachable object must
        /// be serializable or Serialize throws SerializationException. Unlike the shallow
        /// ItemField.Clone, the result shares nothing with the source object.
        /// </summary>
        public object Clone()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                // Rewind so Deserialize starts at the beginning of the data just written.
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }

        public List<ItemField> Fields { get; set; }
    }
}

/*
 * Serializable list-item entity with an optional integer id, title, description, HTML body,
 * optional start and end dates, and a free-form extension dictionary. Neither constructor
 * initializes ExtensionData, so it starts null.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Enums;

namespace Zenlatro.Interchange.Core.Entities
{
    //
    //  Entity
    //
    [System.Serializable]
    public class GenericList : Entity<GenericList>
    {
        public GenericList()
            : base()
        {
        }
        public GenericList(bool defaults) : base(defaults) { }

        #region Properties
        public int? Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Html { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public Dictionary<string, Object> ExtensionData { get; set; }
        #endregion

        
    }
}

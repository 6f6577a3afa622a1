/*
 * One page of form data rows. The constructor gives an empty list and sets PageIndex to -1 instead
 * of the default 0.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class FormItemDetails
    {
        public List<FormDataItem> FormDataItems { get; set; }
        public int PageIndex { get; set; }
        public FormItemDetails()
        {
            FormDataItems = new List<FormDataItem>();
            PageIndex = -1;
        }
    }
}

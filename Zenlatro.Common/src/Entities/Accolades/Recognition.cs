/*
 * Models a recognition accolade tied to a category. Update applies changes from another
 * recognition and reports which category ids are affected.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.Accolades
{
    public class Recognition : Accolade
    {
        /// <summary>
        /// A public field, not a property, copied by both the copy constructor and Update.
        /// </summary>
        public ushort MinDaysBetweenRecognizingSameRecipient = 0;
        public Recognition() { }

        public Recognition(Recognition src) : base(src)
        {
            IsActive = src.IsActive;
            CategoryId = src.CategoryId;
            MinDaysBetweenRecognizingSameRecipient = src.MinDaysBetweenRecognizingSameRecipient;
        }

        public override string Type => Accolade.TypeRecognition;
        public string CategoryId { get; set; }

        /// <summary>
        /// Reports which categories are affected, computed before any field is overwritten. With
        /// current "c1" and update "c2", it returns {"c2","c1"}. With the same category and only
        /// IsActive changed, it returns {"c1"}. With a null current category, it returns an empty
        /// set. A null update category falls through to the IsActive check.
        /// </summary>
        public ISet<string> Update(Recognition update)
        {
            var categoryIdsToUpdate = new HashSet<string>();
            if (CategoryId != null)
            {
                if (update.CategoryId != null && !CategoryId.Equals(update.CategoryId))
                {
                    categoryIdsToUpdate.Add(update.CategoryId);
                    categoryIdsToUpdate.Add(CategoryId);
                }
                else if (IsActive != update.IsActive)
                {
                    categoryIdsToUpdate.Add(CategoryId);
                }
            }
            
            // The base update runs first; then these fields are set, so a null CategoryId in the
            // update clears the current one.
            base.Update(update);
            IsActive = update.IsActive;
            CategoryId = update.CategoryId;
            MinDaysBetweenRecognizingSameRecipient = update.MinDaysBetweenRecognizingSameRecipient;
            return categoryIdsToUpdate;
        }

        public new ValidationResponse Validate(string prefix)
        {
            var result = base.Validate(prefix);

            // The category is required on top of the base accolade checks.
            result.CheckRequired($"{prefix}CategoryId", CategoryId);

            return result;
        }
    }
}

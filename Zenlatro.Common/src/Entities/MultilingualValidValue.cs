/*
 * Defines one selectable option (a language-neutral key, its translations and a score) and a named
 * list of such options. Validating the list checks and uppercases its Id, requires the list, then
 * validates each option in turn.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class MultilingualValidValue : IValidatable
    {
        public string Value { get; set; }

        public TextTranslations Translations { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            // Translations are checked only when Value is present, so a missing key yields one
            // error instead of two.
            if (vr.CheckRequired(prefix + nameof(Value), Value))
            {
                vr.CheckRequiredAndValid(prefix + nameof(Translations), Translations);
            }
            return vr;
        }

        /// <summary>
        /// Score awarded if the selection is chosen (for evaluating as a candidate)
        /// </summary>
        public int Score { get; set; } = 0;
    }

    public class MultilingualValidValues : IValidatable
    {
        public string Id
        {
            get; set;
        }

        public List<MultilingualValidValue> ValidValues
        {
            get; set;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            if (vr.CheckIsWord(prefix + nameof(Id), Id))
            {
                // Id is uppercased only after it passes the word check, so validation also changes
                // the object.
                Id = Id.ToUpper();
            }
            if (vr.CheckRequired(prefix + nameof(ValidValues), ValidValues))
            {
                foreach (var validValue in ValidValues)
                {
                    // The null-conditional keeps a null entry from throwing while its error prefix
                    // is built.
                    vr.CheckRequiredAndValid(prefix + validValue?.Value, validValue);
                }
            }

            return vr;
        }

        public MultilingualValidValues()
        {
        }

        /// <summary>
        /// Shallow copy constructor.
        /// </summary>
        public MultilingualValidValues(MultilingualValidValues mvv)
        {
            this.Id = mvv.Id;
            // The list is shared, not copied, so edits to its options show through both instances.
            this.ValidValues = mvv.ValidValues;
        }
    }
}

/*
 * Defines a post type with translated names, extra properties and an active flag. Ids listed in
 * StandardPostTypeIds are the built-in types, and any other id counts as custom. Equality and
 * hashing go by Id only.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Posts
{
    public class PostType : IValidatable, IEquatable<PostType>
    {
        public PostType()
        {
        }

        /// <summary>
        /// Name is not copied but recomputed through Translate, so the copy's Name depends on the
        /// language ids passed, which default to zero.
        /// </summary>
        public PostType(PostType source, int langId = 0, int fallbackLangId = 0)
        {
            Id = source.Id;
            MultilingualName = source.MultilingualName;
            ExtendProperties = source.ExtendProperties;
            IsActive = source.IsActive;
            LastModified = source.LastModified;
            Translate(langId, fallbackLangId);
        }

        public static readonly string PostTypeId = "Post";
        public static readonly string PraiseTypeId = "Praise";
        public static readonly string CongratulationsTypeId = "Praise/Congratulations";
        public static readonly string HappyBirthdayTypeId = "Praise/HappyBirthday";
        public static readonly string EmploymentAnniversaryTypeId = "Praise/EmploymentAnniversary";
        public static readonly string ThankYouTypeId = "Praise/ThankYou";

        public static readonly List<string> StandardPostTypeIds = new List<string>
        { PostTypeId,  PraiseTypeId, CongratulationsTypeId, HappyBirthdayTypeId, EmploymentAnniversaryTypeId,
            ThankYouTypeId
        };

        public string Id { get; set; }

        public TextTranslations MultilingualName { get; set; }

        public string Name { get; private set; }

        public ISet<MultilingualCustomProperty> ExtendProperties { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Compares case-sensitively against the built-in ids, so "praise" or a null Id counts as
        /// custom.
        /// </summary>
        public bool IsCustom { get => !StandardPostTypeIds.Contains(Id); }

        public PunchClockEntry LastModified { get; set; }

        /// <summary>
        /// Equality by Id only. A null Id is replaced by a placeholder ("x" on this side, "y" on
        /// the other), so two types whose Ids are both null are unequal.
        /// </summary>
        public bool Equals(PostType pt)
        {
            return pt != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(pt.Id, "y"));
        }

        /// <summary>
        /// A missing Id gets a new GUID only when the name translations are present and valid. A
        /// supplied Id is kept without further checks.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var vb = new ValidationResponse();
            if (vb.CheckRequiredAndValid(prefix + nameof(MultilingualName), MultilingualName))
            {
                if (Validator.IsNullOrEmpty(Id))
                {
                    Id = Guid.NewGuid().ToString();
                }
            }
            return vb;
        }

        public void Translate(int langId, int fallbackLangId)
        {
            // A null MultilingualName leaves Name null instead of failing.
            Name = MultilingualName?.GetTranslatedText(langId, fallbackLangId);
        }

        public override string ToString()
        {
            return "Post Type Id = " + Id;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PostType))
            {
                return false;
            }

            return Equals((PostType)obj);
        }

        public override int GetHashCode()
        {
            return Validator.Nvl(Id, "x").GetHashCode();
        }
    }
}

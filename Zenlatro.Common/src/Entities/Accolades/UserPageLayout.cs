using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.Accolades
{
    /// <summary>
    /// Turns a stored page layout into a user view, resolving each section's content to one
    /// language with a fallback. A null layout leaves ColumnLayout zero and Sections null. A layout
    /// without sections gives an empty list.
    /// </summary>
    public class UserPageLayout
    {
        public UserPageLayout() { }

        public UserPageLayout(PageLayout layout, int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS)
        {
            if (layout != null)
            {
                ColumnLayout = layout.ColumnLayout;
                Sections = new List<UserPageLayoutSection>();
                if (!Validator.IsNullOrEmpty(layout.Sections))
                {
                    foreach (var section in layout.Sections)
                    {
                        // Each section is translated with the same language and fallback ids,
                        // keeping its id, position and order.
                        Sections.Add(new UserPageLayoutSection(section, langId, fallbackLangId));
                    }
                }
            }
        }

        public ushort ColumnLayout { get; set; }
        public List<UserPageLayoutSection> Sections { get; set; }

        public class UserPageLayoutSection
        {
            public UserPageLayoutSection() { }

            public UserPageLayoutSection(PageLayout.PageLayoutSection section, int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS)
            {
                Id = section.Id;
                Position = section.Position;
                Order = section.Order;
                // Content is resolved using langId first and fallbackLangId as the fallback; both
                // default to Constants.EnUS.
                Content = section.Content.GetTranslatedText(langId, fallbackLangId);
            }

            public string Id { get; set; }
            public string Content { get; set; }
            public ushort Position { get; set; }
            public ushort Order { get; set; }
        }
    }
}

/*
 * Groups fixed strings under nested static classes, used as Constants.VirtualPage.Layout.Name or
 * Constants.Config.Name. Being const, each value is copied into the code that uses it at compile
 * time, so a changed value takes effect only where that code is rebuilt.
 */
namespace Zenlatro.SiteDeployer.Data
{
    public static class Constants
    {
        /// <summary>
        /// The nesting only scopes the names: VirtualPage has no members of its own besides Layout.
        /// </summary>
        public static class VirtualPage
        {
            /// <summary>
            /// The layoutid values a virtual page's containers use.
            /// </summary>
            public static class Layout
            {
                /// <summary>
                /// Each value is the same text as its constant's name, so renaming a constant
                /// leaves stored layoutid strings untouched, while editing a value changes the text
                /// every user writes or compares.
                /// </summary>
                public const string OneColumn = "OneColumn";
                public const string TwoColumn = "TwoColumn";
                public const string TwoColumnLargeRight = "TwoColumnLargeRight";
                public const string TwoColumnLargeLeft = "TwoColumnLargeLeft";
                public const string TwoColumnMediumRight = "TwoColumnMediumRight";
                public const string TwoColumnMediumLeft = "TwoColumnMediumLeft";
                public const string ThreeColumn = "ThreeColumn";
                public const string ThreeColumnMediumMiddle = "ThreeColumnMediumMiddle";
                public const string ThreeColumnLargeMiddle = "ThreeColumnLargeMiddle";
                public const string ThreeColumnMediumRight = "ThreeColumnMediumRight";
                public const string ThreeColumnMediumLeft = "ThreeColumnMediumLeft";
                public const string ThreeColumnLargeRight = "ThreeColumnLargeRight";
                public const string ThreeColumnLargeLeft = "ThreeColumnLargeLeft";
                public const string FourColumn = "FourColumn";
                public const string FourColumnLargeRight = "FourColumnLargeRight";
                public const string FourColumnLargeLeft = "FourColumnLargeLeft";
                public const string SixColumn = "SixColumn";
            }
        }

        public static class Config
        {
            /// <summary>
            /// Title of the client-side component that shows one widget on a modern page.
            /// </summary>
            public const string ZenlatroWidgetPicker = "Zenlatro Widget Picker";
        }
    }
}

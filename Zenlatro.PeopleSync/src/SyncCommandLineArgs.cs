using System;

namespace Zenlatro.PeopleSync
{
    /// <summary>
    /// The console's "/Flag:value" arguments. Flag names match without regard to case; a switch
    /// given without a value is on ("/SyncBackup" equals "/SyncBackup:true").
    /// </summary>
    class SyncCommandLineArgs : ParseArgs
    {
        public bool AddSubscription { get; private set; }
        /// <summary>
        /// Process count above which an alert mail is sent; 0 leaves the check off.
        /// </summary>
        public int CheckDotNetProcesses { get; private set; }
        public bool SyncBackup { get; private set; }
        /// <summary>
        /// Comma-separated fields whose type and visibility the export overwrites; empty when the
        /// flag is given without a value, null when it is not given.
        /// </summary>
        public string ForceExportPersonaFields { get; private set; }
        public bool ForceUserPersonaUpdate { get; private set; }
        public string Tenant { get; private set; }
        public bool ExportPersonaFieldsStatus { get; private set; }
        public string ViewPersonaField { get; private set; }
        public bool ProcessUserPreferencesOnly { get; private set; }
        public bool SyncPersonaFieldsOnly { get; private set; }
        public bool BootstrapAll { get; private set; }

        public SyncCommandLineArgs(string[] args)
        {
            foreach (var token in GetTokens(args))
            {
                var value = token.Args?[0];
                switch (token.Flag?.Substring(1).ToLowerInvariant())
                {
                    case "addsubscription": AddSubscription = Switch(value); break;
                    case "checkdotnetprocesses": CheckDotNetProcesses = int.TryParse(value, out int count) ? count : 0; break;
                    case "syncbackup": SyncBackup = Switch(value); break;
                    case "forceexportpersonafields": ForceExportPersonaFields = value ?? string.Empty; break;
                    case "forceuserpersonaupdate": ForceUserPersonaUpdate = Switch(value); break;
                    case "tenant": Tenant = value; break;
                    case "exportpersonafieldsstatus": ExportPersonaFieldsStatus = Switch(value); break;
                    case "viewpersonafield": ViewPersonaField = value; break;
                    case "processuserpreferencesonly": ProcessUserPreferencesOnly = Switch(value); break;
                    case "syncpersonafieldsonly": SyncPersonaFieldsOnly = Switch(value); break;
                    case "bootstrapall": BootstrapAll = Switch(value); break;
                }
            }
        }

        private static bool Switch(string value) => value == null || bool.TryParse(value, out bool result) && result;
    }
}

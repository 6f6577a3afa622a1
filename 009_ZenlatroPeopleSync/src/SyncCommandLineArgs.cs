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

        /// <summary>
        /// Throws ArgumentException for an unknown flag, a value that does not parse, and
        /// arguments that are not flags.
        /// </summary>
        public SyncCommandLineArgs(string[] args)
        {
            foreach (var token in GetTokens(args))
            {
                if (token.Flag == null)
                    throw new ArgumentException($"Unexpected argument(s): {string.Join(" ", token.Args)}");

                var value = token.Args?[0];
                switch (token.Flag.Substring(1).ToLowerInvariant())
                {
                    case "addsubscription": AddSubscription = Switch(token.Flag, value); break;
                    case "checkdotnetprocesses": CheckDotNetProcesses = Number(token.Flag, value); break;
                    case "syncbackup": SyncBackup = Switch(token.Flag, value); break;
                    case "forceexportpersonafields": ForceExportPersonaFields = value ?? string.Empty; break;
                    case "forceuserpersonaupdate": ForceUserPersonaUpdate = Switch(token.Flag, value); break;
                    case "tenant": Tenant = value; break;
                    case "exportpersonafieldsstatus": ExportPersonaFieldsStatus = Switch(token.Flag, value); break;
                    case "viewpersonafield": ViewPersonaField = value; break;
                    case "processuserpreferencesonly": ProcessUserPreferencesOnly = Switch(token.Flag, value); break;
                    case "syncpersonafieldsonly": SyncPersonaFieldsOnly = Switch(token.Flag, value); break;
                    case "bootstrapall": BootstrapAll = Switch(token.Flag, value); break;
                    default: throw new ArgumentException($"Unknown flag {token.Flag}");
                }
            }
        }

        private static bool Switch(string flag, string value)
        {
            if (value == null)
                return true;
            return bool.TryParse(value, out bool result) ? result : throw new ArgumentException($"{flag} takes true or false, not \"{value}\"");
        }

        private static int Number(string flag, string value)
        {
            return int.TryParse(value, out int result) ? result : throw new ArgumentException($"{flag} takes a number, not \"{value}\"");
        }
    }
}

/*
 * Holds one installed program's details as settable strings and formats them into a single display
 * line.
 */
using System;

namespace TroubleBuddy.Models.Workflows.Software
{
    public class InstalledProgram
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        public string InstallLocation { get; set; }
        public string UninstallString { get; set; }

        /// <summary>
        /// Any null property shows as empty text in the interpolated result.
        /// </summary>
        public override string ToString() => $"{Name}  (Version: {Version}, Publisher: {Publisher})";
    }
}

/*
 * Holds version, serial number, build date and part number text for a module, plus marker strings
 * that fill a field whose value does not apply, is absent or has not yet been collected.
 * ModuleInfos gives seven default rows, as many as InfoModuleIDs has members, and
 * ModuleInfoWaiting tells whether a field still awaits collection.
 */
namespace BRATEVEL.BTD200_Common
{
    public class ModuleInfo
    {
        public const string ModInfoNotApplicable = "N/A";
        public const string ModInfoNotPresent = "N/P";
        public const string ModInfoClientNotCollected = "CN/C";
        public const string ModInfoServerNotCollected = "SN/C";
        public const string ModInfoBSNotCollected = "BN/C";

        public enum InfoModuleIDs
        {
            BS, UICS, BCB, WAS, DF, RM, FPGA
        }

        public string Version;
        public string SerialNumber;
        public string BuildDate;
        public string PartNumber;

        public ModuleInfo(string Version, string SerialNumber, string BuildDate, string PartNumber)
        {
            this.Version = Version;
            this.SerialNumber = SerialNumber;
            this.BuildDate = BuildDate;
            this.PartNumber = PartNumber;
        }

        /// <summary>
        /// Returns true only for the three not-collected markers; null, the N/A and N/P markers and
        /// any other text return false, so "SN/C" gives true and "1.02" gives false.
        /// </summary>
        public static bool ModuleInfoWaiting(string ReturnedVal)
        {
            if (ReturnedVal != null)
                switch (ReturnedVal)
                {
                    case ModInfoNotApplicable: return false;
                    case ModInfoNotPresent: return false;
                    case ModInfoClientNotCollected: return true;
                    case ModInfoServerNotCollected: return true;
                    case ModInfoBSNotCollected: return true;
                }

            return false;
        }

        /// <summary>
        /// The rows are shared objects with public writable fields, so a change made through this
        /// array is seen by every reader; the sixth row is N/A in all four fields.
        /// </summary>
        public static readonly ModuleInfo[] ModuleInfos =
        {
            new ModuleInfo("", "", "", ""),
            new ModuleInfo("", ModInfoNotApplicable, "", ""),
            new ModuleInfo("", "", "", ""),
            new ModuleInfo("", "", "", ""),
            new ModuleInfo("", ModInfoNotApplicable, ModInfoNotApplicable, ModInfoNotApplicable),
            new ModuleInfo(ModInfoNotApplicable, ModInfoNotApplicable, ModInfoNotApplicable, ModInfoNotApplicable),
            new ModuleInfo("", ModInfoNotApplicable, "", "")
        };
    }
}

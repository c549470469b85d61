/*
 * Holds a module's version, serial number, build date and part number as strings, alongside marker
 * strings meaning not applicable, not present, or not collected by client, server or BS.
 * ModuleInfoWaiting tells whether a returned value is one of the not-collected markers, that is,
 * still pending. ModuleInfos supplies seven preset records, as many as InfoModuleIDs has values.
 * RunAsApp echoes text to the console only in an interactive session.
 */
namespace BRATEVEL.BTD.Common
{
    public class ModuleInfo
    {
        public string Version;
        public string SerialNumber;
        public string BuildDate;
        public string PartNumber;
        public const string ModInfoNotApplicable = "N/A";
        public const string ModInfoNotPresent = "N/P";
        public const string ModInfoClientNotCollected = "CN/C";
        public const string ModInfoServerNotCollected = "SN/C";
        public const string ModInfoBSNotCollected = "BN/C";

        public ModuleInfo(string Version, string SerialNumber, string BuildDate, string PartNumber)
        {
            this.Version = Version;
            this.SerialNumber = SerialNumber;
            this.BuildDate = BuildDate;
            this.PartNumber = PartNumber;
        }

        /// <summary>
        /// Returns true only for the three not-collected markers; N/A, N/P, null and any other
        /// string reach the final false.
        /// </summary>
        public static bool ModuleInfoWaiting(string ReturnedVal)
        {
            switch (ReturnedVal)
            {
                case ModuleInfo.ModInfoNotApplicable:
                    return false;
                case ModuleInfo.ModInfoNotPresent:
                    return false;
                case ModuleInfo.ModInfoClientNotCollected:
                    return true;
                case ModuleInfo.ModInfoServerNotCollected:
                    return true;
                case ModuleInfo.ModInfoBSNotCollected:
                    return true;
                default:
                    break;
            }

            return false;

        }
        /// <summary>
        /// Entry 5 presets all four fields to N/A and entry 4 all but Version; entries 1 and 6 set
        /// only SerialNumber to N/A.
        /// </summary>
        public static readonly ModuleInfo[] ModuleInfos = new ModuleInfo[]
            {
                new ModuleInfo("", "", "", ""),
                new ModuleInfo("", ModuleInfo.ModInfoNotApplicable, "", ""),
                new ModuleInfo("", "", "", ""),
                new ModuleInfo("", "", "", ""),
                new ModuleInfo("", ModuleInfo.ModInfoNotApplicable, ModuleInfo.ModInfoNotApplicable, ModuleInfo.ModInfoNotApplicable),
                new ModuleInfo(ModuleInfo.ModInfoNotApplicable, ModuleInfo.ModInfoNotApplicable, ModuleInfo.ModInfoNotApplicable, ModuleInfo.ModInfoNotApplicable),
                new ModuleInfo("", ModuleInfo.ModInfoNotApplicable, "", "")
            };

        public enum InfoModuleIDs : int
        {
            BS = 0,
            UICS = 1,
            BCB = 2,
            WAS = 3,
            DF = 4,
            RM = 5,
            FPGA = 6
        };
    }

    static class RunAsApp
    {
        public static void WriteLine(string ALine)
        {
            // Output is skipped when the process is not user-interactive, as in a Windows service.
            if (System.Environment.UserInteractive)
                System.Console.WriteLine(ALine);
        }
        public static void Write(string ALine)
        {
            if (System.Environment.UserInteractive)
                System.Console.Write(ALine);
        }

    }

    /// <summary>
    /// Declares the same Write and WriteLine pair that RunAsApp provides as static methods.
    /// </summary>
    public interface IAnyLogOutput
    {
        void Write(string ALine);
        void WriteLine(string ALine);
    }
}

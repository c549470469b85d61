/*
 * Assembly-level attribute that carries a build date as a plain string; the parameterless
 * constructor sets it to an empty string.
 */
namespace BRATEVEL.Assembly
{
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    public class AssemblyAppBuildDate : System.Attribute
    {
        public string BuildDate { get; private set; }

        public AssemblyAppBuildDate() : this("") { }

        public AssemblyAppBuildDate(string BuildDate)
        {
            this.BuildDate = BuildDate;
        }
    }
}

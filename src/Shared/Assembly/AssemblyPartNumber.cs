/*
 * Assembly-level attribute holding a part number string that only the constructor sets; the
 * parameterless form leaves it empty.
 */
namespace BRATEVEL.Assembly
{
    // Part number of this executable
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    public class AssemblyPartNumber : System.Attribute
    {
        public string PartNumber { get; private set; }

        public AssemblyPartNumber() : this("") { }

        public AssemblyPartNumber(string PartNumber)
        {
            this.PartNumber = PartNumber;
        }
    }
}

/*
 * Holds one process-wide mutable flag, runIndex, which starts as true.
 */
namespace ZENRATEC.NASInfo
{
    public class threadIndex
    {
        public threadIndex()
        { }
        public static bool runIndex = true;
    }
}

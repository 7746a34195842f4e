/*
 * The integers 1 and 4 are saved in each SnapAgent's Type element.
 */
namespace ZENRATEC.Agent.Database
{
    public enum SnapAgentType
    {
        Windows = 1,
        VMware = 4
    }
}

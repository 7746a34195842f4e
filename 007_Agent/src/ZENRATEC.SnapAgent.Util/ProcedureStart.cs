/*
 * Delegate types for a step that takes no argument or one typed argument and returns a bool.
 */
namespace ZENRATEC.SnapAgent.Util
{
    public delegate bool ProcedureStart();
    public delegate bool ProcessStart<T>(T t);
}

/*
 * Abstract VsObject subtype that only passes its utility and reference to the base constructor.
 */
namespace ZENRATEC.Util.VSphere
{
    public abstract class VsCluster:VsObject
    {
        protected VsCluster(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor)
            : base(vsUtil, vimMor)
        {
        }


    }
}

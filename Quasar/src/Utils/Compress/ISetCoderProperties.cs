/*
 * Declares how a coder receives settings, as an array of property IDs and an array of values.
 */
namespace Quasar.Utils.Compress
{
    public interface ISetCoderProperties
    {
        void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
    }
}

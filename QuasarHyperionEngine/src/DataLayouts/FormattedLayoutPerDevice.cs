
/*
 * Holds one FormattedLayout per device for a data layout. It decides whether data can be copied
 * between two devices unchanged: only when the type is marked blittable and both device layouts
 * match in total size and in every field's offset and size.
 */
namespace Quasar.HyperionEngine.DataLayouts
{
    /// <summary>
    /// Layout of a complex datatype
    /// </summary>
    public class FormattedLayoutPerDevice
    {
        public readonly DataLayout layoutSpecification;
        public readonly FormattedLayout[] layouts;
        public bool blittable;
        public bool marshallable;

        public FormattedLayoutPerDevice(DataLayout layoutSpecification, int numDevices)
        {
            this.layoutSpecification = layoutSpecification;
            this.layouts = new FormattedLayout[numDevices];
        }

        public bool IsBlittable(int fromDevice, int toDevice)
        {
            var engine = ComputationEngine.Current;
            // The inputs are memory manager indices, mapped to device ids because layouts is
            // indexed by device id; numDevices must exceed the largest id.
            fromDevice = engine.MemoryMgrs[fromDevice].PrimaryDevice.DeviceContext.deviceId;
            toDevice = engine.MemoryMgrs[toDevice].PrimaryDevice.DeviceContext.deviceId;

            if (!this.blittable || layouts[fromDevice].size != layouts[toDevice].size)
                return false;

            // Walks the source layout's fields, so the target needs at least as many. For example,
            // (0,4),(8,8) against (0,4),(4,8) fails on the second field.
            for (int i = 0; i < layouts[fromDevice].offsetSize.Length; ++i)
                if (layouts[fromDevice].offsetSize[i].offset != layouts[toDevice].offsetSize[i].offset ||
                    layouts[fromDevice].offsetSize[i].size != layouts[toDevice].offsetSize[i].size)
                    return false;

            return true;
        }

    }
}

/*
 * Plain mutable data holder pairing a double-precision 3D position with a string.
 */
namespace Quasar.Runtime.GUI.ImageViewer
{
    public class MarkerPoint
    {
        public OpenTK.Vector3d position;
        /// <summary>
        /// Starts as null until assigned.
        /// </summary>
        public string ValueString;
    }
}

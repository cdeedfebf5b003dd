/*
 * Declares how a decoder receives its properties as a raw byte array.
 */
namespace Quasar.Utils.Compress
{
    public interface ISetDecoderProperties
    {
        void SetDecoderProperties(byte[] properties);
    }
}

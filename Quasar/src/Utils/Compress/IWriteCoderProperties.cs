/*
 * Declares how a coder writes its properties out to a given stream.
 */
namespace Quasar.Utils.Compress
{
    using System.IO;

    public interface IWriteCoderProperties
    {
        void WriteCoderProperties(System.IO.Stream outStream);
    }
}

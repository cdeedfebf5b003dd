using Quasar;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;

namespace TIFFIO
{
    public class MainClass
    {
        public static void Main(string[] args)
        {
            // The runtime must be initialized before an engine can be created.
            RuntimeSystem.Initialize();

            RuntimeSettings settings = new RuntimeSettings();
            settings.TypeEnvironment = new TypeEnvironment();
            // Single-precision scalars, so the matrices read through ce.FltType are float.
            settings.TypeEnvironment.ScalarType = ScalarTypes.Single;
            IComputationEngine ce = RuntimeSystem.CreateComputationEngine(RuntimeSystem.ComputationPreference.GPU, settings);

            CoreLibrary.run(ce, ce.EvaluationStack);
            // The core library must be bound first because TIFFIO calls CoreLibrary.Release and
            // its routines.
            TIFFIO.run(ce, ce.EvaluationStack);

            // 'tic' is part of the imported core library
            CoreLibrary.tic();
            // 'tiffread' is exported from the imported TIFFIO library
            QValue res = TIFFIO.tiffread((QValue)args[0], new QValue(10d));
            CoreLibrary.toc(new QValue[] { (QValue)"Loading" });

            // tiffread returns the object (it does not push it on the evaluation stack)
            QObject resObj = (QObject)res.value;

            // A display range of 0 to 255 fits 8-bit data; 16-bit slices would saturate in it.
            UILibrary.imshow(resObj["data"], (QValue)ce.MatrixFactory.New(AllocationFlags.None, new float[] { 0.0f, 255.0f }, new int[] { 1, 2 }));

            // Important: if a CLR application is terminated, it does not wait for background threads (such as animations) to exit.
            // Hence, either clean these up manually, or simply wait until everything is finished.
            RuntimeSystem.WaitTillFinished();
        }
    }
}

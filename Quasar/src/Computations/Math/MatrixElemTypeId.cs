/*
 * Identifies the element type of a matrix or value by a small integer.
 */
using System;

namespace Quasar.Computations.Math
{
    /// <summary>
    /// Values are implicit from 0, so each depends on its position: Single = 0, UInt64 = 9,
    /// TypeInfo = 30, and inserting a member shifts every later value.
    /// </summary>
    public enum MatrixElemTypeId
    {
        Single, Double, Int8, Int16, Int32, Int64, UInt8, UInt16, UInt32, UInt64,     // 10
        TypedObject, TypedObjectPtr, Matrix, ComplexMatrix, QValue,                   // 15
        String, FunctionPointer, UntypedObject, Half, RemoteObj,                      // 20
        SingleComplex, DoubleComplex, HalfComplex, 
        FVecX, DVecX, IVecX,
        CFVecX, CDVecX,
        HVecX,
        CHVecX,
        TypeInfo
    };
}

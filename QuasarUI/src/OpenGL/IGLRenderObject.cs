/*
 * Contract for an object that is disposable and IRefCountable, draws itself, frees its OpenGL
 * resources through a separate call, reports pending updates and is tied to a GLDisplay.
 */
using System;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Utils;

namespace Quasar.UI.OpenGL
{
    public interface IGLRenderObject : IDisposable, IRefCountable
    {
        void Draw ();

        void DisposeOpenGLResources ();

        bool HasUpdates { get; }

        GLDisplay display { get; set; }
    }
}

using System;

namespace Quasar.Runtime.GUI.Drawing {
	/// <summary>
	/// An image prepared by a drawing surface (CreateDynamicImageFor) for repeated drawing, e.g.
	/// an OpenGL texture kept up to date with a matrix. Only the surface that made it can draw
	/// it; disposing releases the matrix and the surface's resources.
	/// </summary>
	public interface IDynamicImage : IDisposable {
	}
}

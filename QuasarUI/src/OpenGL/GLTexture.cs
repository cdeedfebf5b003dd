/*
 * Reference-counted OpenGL texture filled from a Matrix, whose dimensions give height, width and
 * channel count. The first TransferData creates the texture ID and a pixel unpack buffer sized to
 * the matrix's byte size; later calls reuse them. The copy itself is left to the matrix, which
 * keeps its transfer state in transferData. BindTexture and UnbindTexture wrap drawing. The count
 * starts at 1, and Dispose frees the GL objects and drops the matrix reference.
 */
using System;
using sd = System.Drawing;
using System.Drawing.Imaging;


using Quasar.Computations;
using Quasar.Computations.Math;

using OpenTK.Graphics.OpenGL;

namespace Quasar.UI.OpenGL
{
	public class GLTexture : IRefCountable
	{
		private int refCount = 0;
		uint textureId;
		
		uint texturePboId;
		
		Matrix texture;

		Computations.Interfaces.ICopyToOpenGLTextureData transferData;
		
		TextureTarget texTarget = TextureTarget.Texture2D;
		
		public GLTexture (Matrix texture)
		{
			refCount = 1;
			this.texture = texture;
			// The texture takes its own reference on the matrix, which Dispose gives back.
			texture.Addref();
		}

		public int Height { get { return texture.dim1; } }
		
		public int Width { get { return texture.dim2; } }

		public int NumChannels { get { return texture.dim3; } }

		public void TransferData()
		{
			if(textureId==0) {
				GL.GenTextures(1, out textureId);
				GL.ActiveTexture(TextureUnit.Texture0);
		
				GL.GenBuffers(1, out texturePboId);
				GL.BindBuffer(BufferTarget.PixelUnpackBuffer, texturePboId);
				// A null data pointer allocates storage without copying; the size is numel times
				// ElemSize, so 640x480x3 one-byte elements give 921600 bytes.
				GL.BufferData(BufferTarget.PixelUnpackBuffer, new IntPtr(texture.numel * texture.ElemSize), IntPtr.Zero, BufferUsageHint.StreamDraw);
			}
			else GL.BindBuffer(BufferTarget.PixelUnpackBuffer, texturePboId);
			
			texture.CopyToOpenGLTexture(texTarget, texturePboId, textureId, ref transferData);
		}

		public void BindTexture()
		{
			GL.BindTexture(texTarget, textureId);
			GL.TexParameter(texTarget, TextureParameterName.TextureMagFilter, (int)All.Linear);
			GL.TexParameter(texTarget, TextureParameterName.TextureMinFilter, (int)All.Linear);
			
			// Blend mode mixes the texture with the fragment color using the fixed-function
			// texture environment.
			GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (int)All.Blend);
			GL.Enable((EnableCap)texTarget);
		}
		
		public void UnbindTexture()
		{
			GL.BindTexture(texTarget, 0);
			GL.BindBuffer(BufferTarget.PixelUnpackBuffer, 0);
			GL.Disable((EnableCap)texTarget);
		}

		public void Addref()
		{
			refCount++;
		}

		public void Release()
		{
			// Every handle is zeroed or nulled after it is freed, so a repeat Dispose from further
			// Release calls frees nothing twice.
			if(--refCount<=0)
				Dispose();
		}

		public void Dispose()
		{
			Utils.Utils.Dispose(ref transferData);
			
			if(textureId>0) {
				GL.DeleteTexture(textureId);
				textureId = 0;
			}
			
			if(texturePboId>0) {
				GL.DeleteBuffers(1, ref texturePboId);
				texturePboId = 0;
			}
			
			if(texture != null) {
				texture.Release ();
				texture = null;
			}
		}
	}
}

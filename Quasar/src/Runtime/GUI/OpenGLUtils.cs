/*
 * Compiles fragment shader source into a linked OpenGL program and wraps its program and shader
 * ids in a disposable object. The object sets uniforms by name and, on Dispose, releases both ids.
 * A compile or link failure throws with the driver's info log.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;
namespace Quasar.Runtime.GUI {
	public static class OpenGLUtils {
		public static Shader CreateShader (string shaderCode) {
			// Only a fragment stage is created, so the program links with no vertex shader
			// attached.
			int shaderId = GL.CreateShader (ShaderType.FragmentShader);
			int programId = GL.CreateProgram ();
			GL.ShaderSource (shaderId, shaderCode);
			GL.CompileShader (shaderId);
			string errorInfo;
			int status;
			GL.GetShader (shaderId, ShaderParameter.CompileStatus, out status);
			if (status == (int)All.False) {
				GL.GetShaderInfoLog (shaderId, out errorInfo);
				if (String.IsNullOrEmpty (errorInfo))
					errorInfo = "[No error information was returned by glGetShaderInfoLog].";
				throw new ApplicationException ("Error while loading OpenGL shader: " + errorInfo);
			}
			GL.AttachShader (programId, shaderId);
			GL.LinkProgram (programId);
			GL.GetProgram (programId, ProgramParameter.LinkStatus, out status);
			if (status == (int)All.False) {
				GL.GetProgramInfoLog (programId, out errorInfo);
				if (String.IsNullOrEmpty (errorInfo))
					errorInfo = "[No error information was returned by glGetProgramInfoLog].";
				throw new ApplicationException ("Error while linking OpenGL shader: " + errorInfo);
			}
			// The returned Shader owns both ids, and its Dispose deletes them.
			return new Shader (programId, shaderId);
		}
	}
	public class Shader: IDisposable {
		public readonly int programId;
		public readonly int shaderId;
		public Shader (int programId, int shaderId) {
			this.programId = programId;
			this.shaderId = shaderId;
		}
		/// <summary>
		/// GL.Uniform calls write to the program currently in use, so programId must be bound with
		/// GL.UseProgram first. The location is looked up on every call, and an unknown name gives
		/// -1, which GL ignores.
		/// </summary>
		public void SetValue (string name, int value) {
			GL.Uniform1 (GL.GetUniformLocation (programId, name), value);
		}
		public void SetValue (string name, float value) {
			GL.Uniform1 (GL.GetUniformLocation (programId, name), value);
		}
		public void SetValue (string name, Vector3 value) {
			GL.Uniform3 (GL.GetUniformLocation (programId, name), value);
		}
		public void SetValue (string name, Vector4 value) {
			GL.Uniform4 (GL.GetUniformLocation (programId, name), value);
		}
		public void SetValue (string name, Matrix4 value) {
			// The false argument uploads the matrix without transposing it.
			GL.UniformMatrix4 (GL.GetUniformLocation (programId, name), false, ref value);
		}
		public void SetValue (string name, Vector4[] colormap) {
			// Pinning stops the array moving while GL reads it. Each Vector4 is read as four
			// consecutive floats, and Length is the count of vec4 elements.
			var h = System.Runtime.InteropServices.GCHandle.Alloc (colormap, System.Runtime.InteropServices.GCHandleType.Pinned);
			unsafe {
				GL.Uniform4 (GL.GetUniformLocation (programId, name), colormap.Length, (float*)(void*)h.AddrOfPinnedObject ());
			}
			h.Free ();
		}
		public void Dispose () {
			// Detaching first lets DeleteShader free the shader at once rather than when the
			// program goes.
			GL.DetachShader (programId, shaderId);
			GL.DeleteShader (shaderId);
			GL.DeleteProgram (programId);
		}
	}
}

/*
 * Loads a Wavefront OBJ mesh into an interleaved vertex array and a triangle index list, then
 * draws them from GL buffers. load parses v, vt, vn and f lines. It builds a separate vertex for
 * every face corner instead of sharing vertices, and splits each face into a fan of triangles.
 * Draw creates the vertex and index buffers on first use, when their IDs are 0, and reuses them
 * afterwards. load deletes those buffers first, so the next Draw uploads the new arrays.
 * dataAdapter gives the attribute setup the offsets and stride of the Vertex layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using sd = System.Drawing;
using System.Runtime.InteropServices;


using Quasar.Computations;
using System.ComponentModel;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace Quasar.UI.OpenGL
{
	[ClassVisibleAttribute("qmeshmodel")]
	[Category("User interfaces")]
	[Description("Represents a 3D Mesh model that can be loaded from a file")]
	public class GLMeshModel : QObject, IGLRenderObject
	{
		private struct Vertex
		{
			public Vector4 position;
			public Vector3 texCoord;
			public Vector3 normals;
		}
		
		private Vertex[] vertices;
		private int[] indices;

		uint vertexBuffer;
		uint indexBuffer;
		
		GLDataTypeAdapter.GLData dataAdapter = new GLDataTypeAdapter.GLData();
		
		public GLMeshModel ()
		{
			// Offsets and stride are measured from the struct itself, so attribute pointers follow
			// its real layout; the element counts 4, 3 and 3 must match the field vector sizes.
			dataAdapter.positionOffset = Marshal.OffsetOf(typeof(Vertex), "position").ToInt32();
			dataAdapter.positionNumel = 4;
			dataAdapter.textureOffset = Marshal.OffsetOf(typeof(Vertex), "texCoord").ToInt32();
			dataAdapter.textureNumel = 3;
			dataAdapter.normalOffset = Marshal.OffsetOf(typeof(Vertex), "normals").ToInt32();
			dataAdapter.normalNumel = 3;
			
			dataAdapter.stride = Marshal.SizeOf(typeof(Vertex));
		}

		public bool HasUpdates {
			get { return false; }
		}

		public GLDisplay display { get; set; }

		[MemberVisibleAttribute]
		[Description(
@"Function: load

Loads a 3D mesh model from a file

:function [] = load(file_name : string)

Remarks:
  * Currently, wavefront .obj files are the only supported format.")]
		public void load(string file_name)
		{
			// The buffers are deleted before parsing, while the arrays are replaced only at the
			// end; if parsing throws, the old arrays stay and the next Draw uploads them again.
			this.DisposeOpenGLResources ();

			List<Vector4> vertexCoords = new List<Vector4> ();
			List<Vector3> textureCoords = new List<Vector3> ();
			List<Vector3> normalCoords = new List<Vector3> ();

			List<Vertex> vertices = new List<Vertex> ();
			List<int> indices = new List<int> ();

			string[] components;
			float x, y, z, w;

			string searchDirs = null;
			// file_name and searchDirs are passed by ref, and searchDirs is shown in the error
			// message when the file is not found.
			if (!RuntimeSystem.LocateFile (ref file_name, ref searchDirs))
				throw new ApplicationException (string.Format ("'{0}' could not be located in the following search directories:\n{1}", file_name, searchDirs));

			using (StreamReader r = new StreamReader (file_name)) {
				string line;
				while ((line = r.ReadLine ()) != null) {
					// The code is the text before the first space, so comment lines ("#"), blank
					// lines and unknown codes match no case and are skipped.
					switch (GetElementCode (line)) {
						case "v": // vertex
							components = line.Substring (2).Trim ().Split (' ');
							x = float.Parse (components [0]);
							y = float.Parse (components [1]);
							z = float.Parse (components [2]);
							// w defaults to 1 when only three coordinates are given.
							w = components.Length > 3 ? float.Parse (components [3]) : 1;
							vertexCoords.Add (new Vector4 (x, y, z, w));
							break;
						case "vt": // texture coords
							components = line.Substring (3).Trim().Split (' ');
							x = float.Parse (components [0]);
							// A vt line with a single value gives (u,0,0).
							y = (components.Length <= 1) ? 0 : float.Parse (components [1]);
							z = (components.Length <= 2) ? 0 : float.Parse (components [2]);
							textureCoords.Add (new Vector3 (x, y, z));
							break;
						case "vn": // normals
							components = line.Substring (3).Trim().Split (' ');
							x = float.Parse (components [0]);
							y = float.Parse (components [1]);
							z = float.Parse (components [2]);
							normalCoords.Add (new Vector3 (x, y, z));
							break;
						case "f": // Faces
							components = line.Substring (2).Trim().Split (' ');
							
							// Each corner gets its own Vertex; "f 1/2/3 4/5/6 7/8/9" appends three
							// vertices, each with its own position, texture coordinate and normal.
							Vertex[] faceVertices = new Vertex[components.Length];
							bool hasNormals = false;
							
							for(int i=0; i<components.Length; i++) {
								string[] indexComponents = components[i].Split('/');
								
								faceVertices[i].position = Lookup(vertexCoords, int.Parse(indexComponents[0]));
								
								// An empty middle field, as in "5//2", leaves texCoord at its
								// default of zero.
								if(indexComponents.Length > 1 && indexComponents[1].Length > 0)
									faceVertices[i].texCoord = Lookup(textureCoords, int.Parse(indexComponents[1]));
								
								if(indexComponents.Length > 2 && indexComponents[2].Length > 0) {
									faceVertices[i].normals = Lookup(normalCoords, int.Parse(indexComponents[2]));
									// One corner with a normal is enough to set this; corners
									// without one keep a zero normal.
									hasNormals = true;
								}
							}
							
							if(!hasNormals) {
								// The face normal is the cross product of (v1-v0) and (v2-v0),
								// with w dropped; v0=(0,0,0), v1=(1,0,0), v2=(0,1,0) gives
								// (0,0,1). A face needs at least three corners, or indexing fails.
								Vector3 normal = Vector3.Cross(new Vector3(faceVertices[1].position) - new Vector3(faceVertices[0].position), new Vector3(faceVertices[2].position) - new Vector3(faceVertices[0].position));
								normal.Normalize();
								for(int i=0; i<components.Length; i++)
									faceVertices[i].normals = normal;
							}
							
							// Indices are absolute positions in the vertex list, so the count is
							// taken before the face's vertices are appended.
							int vertexOffset = vertices.Count;
							
							vertices.AddRange(faceVertices);
							
							// Fan around corner 0: a quad at offset 10 gives triangles (10,11,12)
							// and (10,12,13); n corners give n-2 triangles.
							for(int i=2; i<faceVertices.Length; i++) {
								indices.Add(vertexOffset);
								indices.Add(vertexOffset + i - 1);
								indices.Add(vertexOffset + i);
							}
							
							break;
					}
				}
			}

			this.vertices = vertices.ToArray ();
			this.indices = indices.ToArray ();
		}
		
		private T Lookup<T>(List<T> coords, int index) where T:struct
		{
			// OBJ indices start at 1; negative ones count back from the end of the list read so
			// far, so -1 is the last entry. An index of 0 reads past the end and throws.
			if(index > 0)
				return coords[index - 1];
			return coords[coords.Count + index];
		}

		static string GetElementCode (string line)
		{
			// Returns the empty string when the line has no space.
			int index = line.IndexOf (' ');
			if (index < 0)
				return string.Empty;
			else
				return line.Substring (0, index);
		}

		public void Draw()
		{
			// A buffer ID of 0 means it has not been created. The array is pinned so the garbage
			// collector cannot move it while BufferData copies it.
			if(vertexBuffer==0) {
				GCHandle vertexHandle = GCHandle.Alloc(this.vertices, GCHandleType.Pinned);
				GL.GenBuffers(1, out vertexBuffer);
				GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
				// Byte size is the struct size times the vertex count.
				GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(Marshal.SizeOf(typeof(Vertex)) * this.vertices.Length), vertexHandle.AddrOfPinnedObject(), BufferUsageHint.StaticDraw);
				vertexHandle.Free();
			}
			else GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);

			if(indexBuffer==0) {
				GCHandle indexHandle = GCHandle.Alloc(this.indices, GCHandleType.Pinned);
				GL.GenBuffers(1, out indexBuffer);
				GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBuffer);
				GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr(sizeof(int) * this.indices.Length), indexHandle.AddrOfPinnedObject(), BufferUsageHint.StaticDraw);
				indexHandle.Free();
			}
			else GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBuffer);
			
			// Attribute pointers are set while both buffers are bound; the final 0 passed to
			// DrawElements is a byte offset into the bound element buffer.
			dataAdapter.SetupVertexBufferPointersLegacyGL(vertexBuffer);
			GL.DrawElements(BeginMode.Triangles, this.indices.Length, DrawElementsType.UnsignedInt, 0);
			dataAdapter.RestoreVertexBufferStateLegacyGL();

			// Unbinding leaves no buffer bound for GL calls made later by other objects.
			GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
			GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
		}

		public void DisposeOpenGLResources ()
		{
			// Resetting the IDs to 0 lets Draw create and fill the buffers again.
			if(vertexBuffer > 0) {
				GL.DeleteBuffers(1, ref vertexBuffer);
				vertexBuffer = 0;
			}

			if(indexBuffer > 0) {
				GL.DeleteBuffers(1, ref indexBuffer);
				indexBuffer = 0;
			}
		}
	}
}

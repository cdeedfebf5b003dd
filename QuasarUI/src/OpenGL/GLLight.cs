/*
 * Wraps one fixed-function OpenGL light slot, keeping its position and ambient, diffuse and
 * specular colors and sending them to GL. Each property setter stores the value and calls a
 * matching push method, which does nothing until Initialize has run and the light is enabled.
 * Update either disables the light or sends all four parameters and then enables it. Values set
 * before Initialize are kept and reach GL on the first Update after it.
 */
using System;
using Quasar.Computations;
using System.ComponentModel;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Graphics;

namespace Quasar.UI.OpenGL
{
	[ClassVisibleAttribute("qscenelight")]
	[Category("User interfaces")]
	[Description("Represents an OpenGL light - for lighting effects in the scene")]
	public class GLLight : QObject
	{
		protected LightName light;
		protected Vector4 _position;
		protected Color4 ambientColor;
		protected Color4 diffuseColor;
		protected Color4 specularColor;

		protected bool _enabled;
		
		protected bool _initialized;

		public GLLight (int index)
		{
			// The index is an offset from Light0, so index 2 selects Light2; nothing checks it
			// against the number of lights the driver offers.
			light = (LightName)((int)LightName.Light0 + index);
			// A w of 1 makes a positional light at (2,2,0) rather than a directional one.
			_position = new Vector4(2, 2, 0, 1);
			ambientColor = new Color4(.5f, .5f, .5f, 1);
			diffuseColor = new Color4(1, 1, 1, 1);
			specularColor = new Color4(1, 1, 1, 1);
			
			_enabled = false;
		}
		
		public void Initialize()
		{
			// Only sets the flag and sends nothing to GL, so Update is needed afterwards to apply
			// the stored values.
			_initialized = true;
		}

		public void Update()
		{
			if(!_initialized)
				return;
			if(!_enabled) {
				// Returning here skips the parameter pushes, so colors changed while the light is
				// off reach GL only on the next enabled Update.
				GL.Disable((EnableCap)light);
				return;
			}
			UpdatePosition();
			UpdateAmbientColor();
			UpdateDiffuseColor();
			UpdateSpecularColor();
			GL.Enable((EnableCap)light);
		}

		private void UpdateSpecularColor()
		{
			if(!_enabled || !_initialized)
				return;
			GL.Light(light, LightParameter.Specular, specularColor);
		}
		
		private void UpdateDiffuseColor()
		{
			if(!_enabled || !_initialized)
				return;
			GL.Light(light, LightParameter.Diffuse, diffuseColor);
		}
		
		private void UpdateAmbientColor()
		{
			if(!_enabled || !_initialized)
				return;
			GL.Light(light, LightParameter.Ambient, ambientColor);
		}
		
		private void UpdatePosition()
		{
			if(!_enabled || !_initialized)
				return;
			// Fixed-function GL transforms the light position by the modelview matrix current at
			// this call, so the result depends on when the setter or Update runs.
			GL.Light(light, LightParameter.Position,  _position);
		}

		[MemberVisibleAttribute]
		[Description("The position of the light, in world coordinates")]
		public Computations.Math.Matrix position {
			// The w component is dropped; only x, y and z are returned.
			get { return Interface.CreateVector(new Vector3(_position.X, _position.Y, _position.Z), false); }
			set {
				Vector3 v = Interface.ReadVector3(value);
				// w is forced to 1, so the light stays positional whatever vector is assigned.
				_position = new Vector4(v.X, v.Y, v.Z, 1);
				UpdatePosition();
			}
		}

		[MemberVisibleAttribute]
		[Description("The specular color of the light (default=\"white\").")]
		public QValue specularcolor {
			get { return Interface.CreateVector(specularColor); }
			set {
				specularColor = Interface.ParseColor(value);
				UpdateSpecularColor();
			}
		}
		
		[MemberVisibleAttribute]
		[Description("The diffuse color of the light (default=\"white\").")]
		public QValue diffusecolor {
			get { return Interface.CreateVector(diffuseColor); }
			set {
				diffuseColor = Interface.ParseColor(value);
				UpdateDiffuseColor();
			}
		}

		[MemberVisibleAttribute]
		[Description("The ambient color of the light (default=[.5,.5,.5,1])")]
		public QValue ambientcolor {
			get { return Interface.CreateVector(ambientColor); }
			set {
				ambientColor = Interface.ParseColor(value);
				UpdateAmbientColor();
			}
		}

		[MemberVisibleAttribute()]
		[Description("Indicates/sets whether the light is turned on/off.")]
		public bool enabled {
			get { return _enabled; }
			set {
				_enabled = value;
				// Turning the light on runs the full Update, which pushes all four parameters at
				// once.
				Update();
			}
		}
	}
}

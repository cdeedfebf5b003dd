/*
 * Enumerations for the drawing layer: renderer backend, line dash styles, font styles and text
 * layout options.
 */
using System;
using System.Drawing;
using System.Reflection;

using Quasar.Computations.Math;

using OpenTK;

namespace Quasar.Runtime.GUI.Drawing
{
    /// <summary>
    /// Members without explicit values number from 0, so Cairo = 0 and OpenGL = 1.
    /// </summary>
    public enum RendererTypes
    {
        Cairo,
        
        OpenGL,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum DashStyles
    {
        Solid,
        Dash,
        Dot,
        DashDot,
        DashDotDot,
        DashDashDot,
    }

    /// <summary>
    /// Flags combine, so Bold | Italic = 0x3, while Regular is 0 with no bits set.
    /// </summary>
    [Flags]
    public enum FontStyles
    {
        Regular = 0x0,
        Bold = 0x1,
        Italic = 0x2,
    }

    public enum StringAlignment
    {
        Left,
        Center,
        Right,
    }

    /// <summary>
    /// Bit flags that can be OR-ed together; Default = 0 sets none, and NoWrap | NoClip = 0x5000.
    /// </summary>
    [Flags]
    public enum StringFormatFlags
    {
        Default = 0x0,
        DirectionRightToLength = 0x1,
        DriectionVertical = 0x2,
        NoFitBlackbox = 0x4,
        DisplayFormatControl = 0x20,
        MeasureTrailingSpaces = 0x800,
        NoWrap = 0x1000,
        LineLimit = 0x2000,
        NoClip = 0x4000,
    }

    public enum StringTrimming
    {
        None,
        Character,
        Word,
        EllipsisCharacter,
        EllipsisWord,
        EllipsisPath,
    }
}

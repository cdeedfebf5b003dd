// Fragment shader of the 2D image viewer (GLDrawingArea, RenderingModes.Mode2D).
// The image is a rectangle texture on unit 0 in texel coordinates (x = column, y = row), drawn by
// the fixed-function pipeline, so the coordinate comes in gl_TexCoord[0].
#version 120
#extension GL_ARB_texture_rectangle : enable

uniform sampler2DRect image;
uniform int interpolationMode;  // InterpolationModes: 0 nearest, 1 bilinear, 2 bicubic, 3 Catmull-Rom, 4 B-spline
uniform vec4 colorFilter;       // xyz: gain per channel, w: offset (intensity window, inversion)
uniform int colorMap;           // number of colormap entries, 0 for none
uniform vec4 colorMapVals[16];  // colormap entries, evenly spread over 0..1
uniform float gamma;

// Cubic interpolation kernels at distance x (|x| < 2).
float cubicWeight(float x)
{
    x = abs(x);
    if (interpolationMode == 4)
        return x < 1.0 ? (4.0 - 6.0 * x * x + 3.0 * x * x * x) / 6.0 : (x < 2.0 ? (2.0 - x) * (2.0 - x) * (2.0 - x) / 6.0 : 0.0);
    float a = interpolationMode == 3 ? -0.5 : -0.75;
    if (x <= 1.0)
        return ((a + 2.0) * x - (a + 3.0)) * x * x + 1.0;
    if (x < 2.0)
        return ((a * x - 5.0 * a) * x + 8.0 * a) * x - 4.0 * a;
    return 0.0;
}

vec4 sampleImage(vec2 tc)
{
    // Nearest and bilinear come from the texture filter set by GLDrawingArea.
    if (interpolationMode < 2)
        return texture2DRect(image, tc);
    // The cubic modes read the 4x4 texels around tc (the texture filter is nearest then).
    vec2 p = tc - 0.5;
    vec2 i = floor(p);
    vec2 f = p - i;
    vec4 sum = vec4(0.0);
    for (int n = -1; n <= 2; n++)
    {
        float wy = cubicWeight(float(n) - f.y);
        for (int m = -1; m <= 2; m++)
            sum += cubicWeight(float(m) - f.x) * wy * texture2DRect(image, i + vec2(float(m), float(n)) + 0.5);
    }
    return sum;
}

void main()
{
    vec4 c = sampleImage(gl_TexCoord[0].st);
    vec3 v = pow(clamp(colorFilter.xyz * c.rgb + colorFilter.w, 0.0, 1.0), vec3(gamma));
    if (colorMap > 0)
    {
        // The intensity is the mean of the channels that the filter lets through.
        vec3 active = vec3(notEqual(colorFilter.xyz, vec3(0.0)));
        float t = dot(v, active) / max(dot(active, vec3(1.0)), 1.0);
        if (colorMap == 1)
            v = colorMapVals[0].rgb;
        else
        {
            float x = t * float(colorMap - 1);
            int k = int(min(floor(x), float(colorMap - 2)));
            v = mix(colorMapVals[k].rgb, colorMapVals[k + 1].rgb, x - float(k));
        }
    }
    gl_FragColor = vec4(v, 1.0);
}

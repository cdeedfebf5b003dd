// Fragment shader of the 3D image viewer (GLDrawingArea, RenderingModes.Mode3D).
// The volume is a 3D texture on unit 0. gl_TexCoord[0] holds (x, y, slice index, 1) on the drawn
// square; transform3d rotates that point into normalised volume coordinates. The texture filter
// set by GLDrawingArea does the interpolation (nearest for every mode but bilinear).
#version 120

uniform sampler3D volume;
uniform int interpolationMode;  // InterpolationModes + 8 (the 3D bit)
uniform vec4 colorFilter;       // xyz: gain per channel, w: offset (intensity window, inversion)
uniform int colorMap;           // number of colormap entries, 0 for none
uniform vec4 colorMapVals[16];  // colormap entries, evenly spread over 0..1
uniform float gamma;
uniform mat4 transform3d;

void main()
{
    vec4 p = transform3d * gl_TexCoord[0];
    vec4 c = texture3D(volume, p.xyz / p.w);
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

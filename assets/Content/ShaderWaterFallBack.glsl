// Water without the extra textures: the water sprites (times the vertex colour) shaded by a fixed
// value noise (octaves FbmScaleFactor apart) in pattern coordinates screen pixels / (256 * Scale).
#vertex Sprite
#param float4x4 MatrixTransform
#param float Scale 1
#param float2 PositionUvScale 0 0
#param float FbmScaleFactor 2.9
#param float Highlights 0.57
#param float Darks 0.5
#param float BaseNoise 0.1
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;
varying vec2 v_pixel;

float Hash(vec2 p)
{
	return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);
}

float Noise(vec2 p)
{
	vec2 i = floor(p);
	vec2 f = fract(p);
	f = f * f * (3.0 - 2.0 * f);
	return mix(mix(Hash(i), Hash(i + vec2(1.0, 0.0)), f.x), mix(Hash(i + vec2(0.0, 1.0)), Hash(i + vec2(1.0, 1.0)), f.x), f.y);
}

void main()
{
	vec4 base = texture2D(Texture, v_uv) * v_color;
	vec2 p = v_pixel / (256.0 * max(Scale, 0.001)) * 4.0;
	float noise = 0.5 * Noise(p) + 0.3 * Noise(p * FbmScaleFactor) + 0.2 * Noise(p * FbmScaleFactor * FbmScaleFactor);
	float shade = 1.0 + (noise - 0.5) * 2.0 * BaseNoise + max(noise - Highlights, 0.0) - max(Darks - noise, 0.0);
	gl_FragColor = vec4(base.rgb * shade, base.a);
}

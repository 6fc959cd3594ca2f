// As ShaderDefault, averaged over the texel and four samples SampleOffset away (the world map's
// blur when zoomed out; a zero offset draws as ShaderDefault). Time is registered with the other
// time-driven shaders.
#vertex Sprite
#param float4x4 MatrixTransform
#param float2 SampleOffset
#param float Time
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	vec2 o = SampleOffset;
	vec4 c = texture2D(Texture, v_uv) * 2.0;
	c += texture2D(Texture, v_uv + vec2(-o.x, -o.y));
	c += texture2D(Texture, v_uv + vec2(o.x, -o.y));
	c += texture2D(Texture, v_uv + vec2(-o.x, o.y));
	c += texture2D(Texture, v_uv + vec2(o.x, o.y));
	gl_FragColor = c / 6.0 * v_color;
}

// Draws a shape sprite into the shadow map: its red channel goes from ShadowColor (0) to SunColor
// (1), so the shape stays lit where the sprite says; the sprite's alpha cuts it.
#vertex Sprite
#param float4x4 MatrixTransform
#param float4 SunColor 1 1 1 1
#param float4 ShadowColor 0.5 0.5 0.5 1
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	vec4 c = texture2D(Texture, v_uv);
	float a = c.a * v_color.a;
	float lit = c.a > 0.0 ? c.r / c.a : 0.0;
	vec3 rgb = mix(ShadowColor.rgb, SunColor.rgb, lit) * v_color.rgb;
	gl_FragColor = vec4(rgb * a, a);
}

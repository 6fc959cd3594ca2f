// Draws a shadow sprite into the shadow map: ShadowColor where the sprite is (its alpha), so
// overlapping shadows don't darken twice.
#vertex Sprite
#param float4x4 MatrixTransform
#param float4 ShadowColor 0.5 0.5 0.5 1
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	float a = texture2D(Texture, v_uv).a * v_color.a;
	gl_FragColor = vec4(ShadowColor.rgb * a, a);
}

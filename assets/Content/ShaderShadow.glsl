// The world (the sprite: the entity layer drawn over the screen) lit by the shadow map
// (ShadowTexture), hazed towards AtmosphereColor by its alpha, with the selection texture's red,
// green and blue parts tinted SelectionColor, HoverColor and SelectionHelpColor.
#vertex Sprite
#param float4x4 MatrixTransform
#param float4 AtmosphereColor
#param float3 SelectionColor 1 1 1
#param float3 HoverColor 1 1 1
#param float3 SelectionHelpColor 1 1 1
#texture Texture 0
#texture ShadowTexture 2
#texture SelectionTexture 3
#pixel
varying vec4 v_color;
varying vec2 v_uv;

vec3 Selection(vec3 rgb, vec2 uv)
{
	vec3 s = texture2D(SelectionTexture, uv).rgb;
	float sum = s.r + s.g + s.b;
	if (sum <= 0.0)
		return rgb;
	vec3 tint = (s.r * SelectionColor + s.g * HoverColor + s.b * SelectionHelpColor) / sum;
	return mix(rgb, tint, 0.5 * min(sum, 1.0));
}

void main()
{
	vec4 c = texture2D(Texture, v_uv) * v_color;
	vec3 rgb = c.rgb * texture2D(ShadowTexture, v_uv).rgb;
	rgb = mix(rgb, AtmosphereColor.rgb * c.a, AtmosphereColor.a);
	gl_FragColor = vec4(Selection(rgb, v_uv), c.a);
}

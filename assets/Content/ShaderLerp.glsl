// The sprite times the vertex colour (the entity layer in the day colour), moved towards
// LerpColor by its alpha (the atmosphere), with the selection texture's red, green and blue parts
// tinted SelectionColor, HoverColor and SelectionHelpColor.
#vertex Sprite
#param float4x4 MatrixTransform
#param float4 LerpColor
#param float3 SelectionColor 1 1 1
#param float3 HoverColor 1 1 1
#param float3 SelectionHelpColor 1 1 1
#texture Texture 0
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
	vec3 rgb = mix(c.rgb, LerpColor.rgb * c.a, LerpColor.a);
	gl_FragColor = vec4(Selection(rgb, v_uv), c.a);
}

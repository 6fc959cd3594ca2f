// As ShaderShadow, with cloud shadows: the quad's vertex colour (red, green) is the screen
// position, its texture coordinate the place in the clouds texture (wrapped; density in red).
// Where clouds cover (density through Overcast: x..y, plus z everywhere) the sun's part of the light
// (ColorToOverride) turns to CloudsColor, by CloudsColor's alpha. Time moves the second layer.
#vertex Sprite
#param float4x4 MatrixTransform
#param float Time
#param float3 Overcast 0.3 0.7 0
#param float4 AtmosphereColor
#param float4 CloudsColor 0.5 0.5 0.5 1
#param float4 ColorToOverride 1 1 1 1
#param float3 SelectionColor 1 1 1
#param float3 HoverColor 1 1 1
#param float3 SelectionHelpColor 1 1 1
#texture Texture 0 wrap
#texture ShadowTexture 2
#texture SelectionTexture 3
#texture EntitiesTexture 4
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
	vec2 screen = v_color.rg;
	float density = 0.6 * texture2D(Texture, v_uv).r + 0.4 * texture2D(Texture, v_uv * 0.5 + vec2(Time, Time * 0.7)).r;
	float cover = clamp(smoothstep(Overcast.x, Overcast.y, density) + Overcast.z, 0.0, 1.0);

	vec3 light = texture2D(ShadowTexture, screen).rgb;
	vec3 clouded = light * CloudsColor.rgb / max(ColorToOverride.rgb, vec3(0.05));
	light = mix(light, min(clouded, light), cover * CloudsColor.a);

	vec4 c = texture2D(EntitiesTexture, screen);
	vec3 rgb = c.rgb * light;
	rgb = mix(rgb, AtmosphereColor.rgb * c.a, AtmosphereColor.a);
	gl_FragColor = vec4(Selection(rgb, screen), c.a);
}

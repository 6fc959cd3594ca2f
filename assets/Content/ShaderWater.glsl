// Water: the water sprites (times the vertex colour) shaded by a moving pattern read from
// SpriteTexture (wrapped; red and green), with caustics (CausticsTexture), foam where the water
// info (InfoTexture, one texel per screen pixel: PositionUvScale) is high in red, and the
// reflection colour. Pattern coordinates are screen pixels / (256 * Scale).
#vertex Sprite
#param float4x4 MatrixTransform
#param float Scale 1
#param float ScaleCaustics 1
#param float2 PositionUvScale 0 0
#param float Time
#param float FbmScaleFactor 2.9
#param float Highlights 0.57
#param float Darks 0.5
#param float BaseNoise 0.1
#param float MovementSpeed 0.002
#param float MovementDistance 0.016
#param float SecondaryMovementDistance 0.0022
#param float CausticsRatio 0.7
#param float Caustics 0.51
#param float FoamMin 0.1
#param float FoamMax 0.9
#param float RefDist 1.5
#param float RefMin 0.24
#param float RefMax 0.45
#param float3 ColorReflection 0.0196 0.0706 0.1098
#texture Texture 0
#texture InfoTexture 2
#texture CausticsTexture 3 wrap
#texture SpriteTexture 4 wrap
#pixel
varying vec4 v_color;
varying vec2 v_uv;
varying vec2 v_pixel;

void main()
{
	vec4 base = texture2D(Texture, v_uv) * v_color;
	vec2 p = v_pixel / (256.0 * max(Scale, 0.001));
	float t = Time * MovementSpeed;
	vec2 move = vec2(sin(t), cos(t * 0.7)) * MovementDistance;
	vec2 move2 = vec2(cos(t * 2.3), sin(t * 1.9)) * SecondaryMovementDistance;

	float noise = mix(texture2D(SpriteTexture, p + move).r, texture2D(SpriteTexture, p * FbmScaleFactor - move + move2).r, 0.5);
	float shade = 1.0 + (noise - 0.5) * 2.0 * BaseNoise + max(noise - Highlights, 0.0) - max(Darks - noise, 0.0);
	vec3 rgb = base.rgb * shade;

	float caustics = texture2D(CausticsTexture, p * ScaleCaustics + move2 - move * CausticsRatio).r;
	rgb += vec3(caustics * Caustics * CausticsRatio * 0.5) * base.a;

	float info = texture2D(InfoTexture, v_pixel * PositionUvScale).r;
	float foam = smoothstep(FoamMin, FoamMax, info * (0.5 + noise));
	rgb = mix(rgb, vec3(base.a), foam * 0.6);

	float reflection = smoothstep(RefMin, RefMax, texture2D(SpriteTexture, p * 0.5 + move * RefDist).g);
	rgb += ColorReflection * reflection * base.a;

	gl_FragColor = vec4(rgb, base.a);
}

// A 5x5 binomial blur, one texel (1/Size) per step.
#vertex Sprite
#param float4x4 MatrixTransform
#param float2 Size 1 1
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	vec2 texel = 1.0 / max(Size, vec2(1.0));
	float w[5];
	w[0] = 1.0; w[1] = 4.0; w[2] = 6.0; w[3] = 4.0; w[4] = 1.0;
	vec4 c = vec4(0.0);
	for (int x = 0; x < 5; x++)
		for (int y = 0; y < 5; y++)
			c += texture2D(Texture, v_uv + vec2(float(x - 2), float(y - 2)) * texel) * (w[x] * w[y]);
	gl_FragColor = c / 256.0 * v_color;
}

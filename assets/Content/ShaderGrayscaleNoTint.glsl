// The sprite in gray (its luminance); of the vertex colour only the alpha is used.
#vertex Sprite
#param float4x4 MatrixTransform
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	vec4 c = texture2D(Texture, v_uv);
	float g = dot(c.rgb, vec3(0.299, 0.587, 0.114));
	gl_FragColor = vec4(g, g, g, c.a) * v_color.a;
}

// The world map in gray (its luminance), times the vertex colour. Time is registered with the
// other time-driven shaders.
#vertex Sprite
#param float4x4 MatrixTransform
#param float Time
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	vec4 c = texture2D(Texture, v_uv);
	float g = dot(c.rgb, vec3(0.299, 0.587, 0.114));
	gl_FragColor = vec4(g, g, g, c.a) * v_color;
}

// The sprite texture times the vertex colour.
#vertex Sprite
#param float4x4 MatrixTransform
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	gl_FragColor = texture2D(Texture, v_uv) * v_color;
}

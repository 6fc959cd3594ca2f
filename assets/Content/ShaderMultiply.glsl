// Two textures multiplied (a DrawMultiTexture: the second on slot 1, read with the second
// texture coordinate), times the vertex colour.
#vertex Multi
#param float4x4 MatrixTransform
#texture Texture 0
#texture TextureB 1
#pixel
varying vec4 v_color;
varying vec2 v_uv;
varying vec2 v_uv_b;

void main()
{
	gl_FragColor = texture2D(Texture, v_uv) * texture2D(TextureB, v_uv_b) * v_color;
}

// The sprite times the vertex colour, cut by the alpha of the mask (slot 1, read with the second
// texture coordinate): the ground transitions.
#vertex Multi
#param float4x4 MatrixTransform
#texture Texture 0
#texture Mask 1
#pixel
varying vec4 v_color;
varying vec2 v_uv;
varying vec2 v_uv_b;

void main()
{
	gl_FragColor = texture2D(Texture, v_uv) * v_color * texture2D(Mask, v_uv_b).a;
}

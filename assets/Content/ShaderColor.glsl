// The vertex colour alone, faded by the first texture coordinate (1 on a shape's line, 0 at its
// edges): the shapes (grid, selection rectangle).
#vertex Sprite
#param float4x4 MatrixTransform
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	gl_FragColor = v_color * clamp(v_uv.x, 0.0, 1.0);
}

// Vertex shader of the effects drawn with VertexPositionColorTexture: the position (in pixels)
// through MatrixTransform; the colour, the texture coordinate and the pixel position go on.
uniform vec4 posFixup;
attribute vec4 position;
attribute vec4 color;
attribute vec4 texcoord0;
varying vec4 v_color;
varying vec2 v_uv;
varying vec2 v_pixel;

void main()
{
	v_color = color;
	v_uv = texcoord0.xy;
	v_pixel = position.xy;
	gl_Position = position * MatrixTransform;
	gl_Position.y = gl_Position.y * posFixup.y;
	gl_Position.xy += posFixup.zw * gl_Position.ww;
	gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}

// The vertex colour in the shape of the sprite (its alpha): the selection ghosts, drawn red
// (selected), green (hovered) and blue (connections) into the selection texture.
#vertex Sprite
#param float4x4 MatrixTransform
#texture Texture 0
#pixel
varying vec4 v_color;
varying vec2 v_uv;

void main()
{
	float a = texture2D(Texture, v_uv).a * v_color.a;
	gl_FragColor = vec4(v_color.rgb * a, a);
}

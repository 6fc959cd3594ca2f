/*
 * Four mouse panning modes: grab and slide, each also inverted.
 */
namespace Sweet_Transit
{
	public enum MousePan
	{
		Grab,
		GrabInverted,
		Slide,
		SlideInverted
	}
}

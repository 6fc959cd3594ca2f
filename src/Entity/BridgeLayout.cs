/*
 * The two bridge layouts are Simple (0) and Blend (1), numbered in declaration order.
 */
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public enum BridgeLayout
    {
        Simple,
        Blend
    }
}

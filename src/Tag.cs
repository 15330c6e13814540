using UnityEngine;

namespace Map3D;

// A label Scene hands to Minimap and BigMap: its text, colour and place on the picture (X and Y
// run -1 to 1 across it), and what it names.
internal struct Tag
{
    public enum What { Player, Thing, Zone }

    public What Kind;
    public string Text;
    public float X, Y;
    public Color Colour;
}

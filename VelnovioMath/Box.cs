/*
 * Wraps a Quadrilateral as a box base. The RectangleF constructor converts the rectangle, and the
 * other constructor keeps the caller's instance.
 */
using System.Drawing;

namespace Velnovio.Math
{
    public class Box
    {
        private Quadrilateral _boxBase;

        public Quadrilateral BoxBase
        {
            get { return _boxBase; }
        }

        public Box(RectangleF boxBase, float depth)
        {
            _boxBase = new Quadrilateral(boxBase);
        }

        public Box(Quadrilateral boxBase, float depth)
        {
            // This stores a reference, so later changes to the caller's quadrilateral show up in
            // BoxBase.
            _boxBase = boxBase;
        }
    }
}

using System;

namespace MiriRio
{
    /// <summary>
    /// A point with double coordinates; Xint and Yint round them to whole pixels for drawing.
    /// </summary>
    [ClassName("PointD")]
    public class PointD
    {
        public double X { get; private set; }
        public double Y { get; private set; }

        public int Xint { get { return (int)Math.Round(X); } }
        public int Yint { get { return (int)Math.Round(Y); } }

        public PointD() { }

        public PointD(double x, double y)
        {
            Set(x, y);
        }

        public void Set(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }
    }
}

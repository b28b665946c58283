namespace MiriRio
{
    /// <summary>
    /// A line from Start to End, one part of the drawn wheelchair.
    /// </summary>
    [ClassName("Axis")]
    public class Axis
    {
        public PointD Start { get; private set; } = new PointD();
        public PointD End { get; private set; } = new PointD();

        public void SetStart(double x, double y)
        {
            Start.Set(x, y);
        }

        /// <summary>
        /// Copies the point, so a later change of the other axis does not move this one.
        /// </summary>
        public void SetStart(PointD point)
        {
            Start.Set(point.X, point.Y);
        }

        public void SetEnd(double x, double y)
        {
            End.Set(x, y);
        }

        public void SetEnd(PointD point)
        {
            End.Set(point.X, point.Y);
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiriRio

{

    /// <summary>

    /// Class for wheelchair representation

    /// </summary>

    [ClassName("WheelchairRepresentation")]

    public class WheelchairRepresentation

    {

        #region Fields

        // Constants with default dimensions (Values in cm)
        private const int DefaultLegLength = 18;
        /// <summary>
        /// Lengths are in centimetres and are multiplied by the scale, which is one hundredth of
        /// the panel width in pixels, so the figure fits regardless of panel size.
        /// </summary>
        private const int DefaultBackLength = 30;
        private const int DefaultTiltLength = 16;
        private const int DefaultFoothLength = 5;
        private const int DefaultArmLength = 13;
        /// <summary>
        /// This default lies above DefaultMaxLiftHeight. With verification on it is clamped to 25
        /// on the first paint, and only without verification is 50 drawn.
        /// </summary>
        private const int DefaultLiftHeight = 50;

        // Constants with default values for the wheelchair properties
        private const int DefaultTiltAngle = 300;
        /// <summary>
        /// Angles are kept in tenths of a degree and divided by 10 before the trigonometry, so 1200
        /// is 120 degrees.
        /// </summary>
        private const int DefaultBackAngle = 1200;
        private const int DefaultLegAngle = 1500;
        private const int DefaultMinLiftHeight = 5;          // Values in cm
        private const int DefaultMaxLiftHeight = 25;         // Values in cm
        /// <summary>
        /// A negative tilt minimum allows the seat to tilt the other way, down to -50 degrees.
        /// </summary>
        private const int DefaultMinTiltAngle = -500;        // Values in 0.1 degrees
        private const int DefaultMaxTiltAngle = 900;         // Values in 0.1 degrees
        private const int DefaultMinBackAngle = 0;           // Values in 0.1 degrees
        private const int DefaultMaxBackAngle = 1800;        // Values in 0.1 degrees
        private const int DefaultMinLegAngle = 900;          // Values in 0.1 degrees
        private const int DefaultMaxLegAngle = 1800;         // Values in 0.1 degrees
        /// <summary>
        /// The back-minus-tilt and leg-minus-tilt limits are applied after the absolute limits and
        /// move only the back or leg angle. They can therefore push it past its own absolute limit:
        /// tilt 900 with back 1200 gives a difference of 300 below 600, so back becomes 1500; leg
        /// 1500 becomes 1800.
        /// </summary>
        private const int DefaultMinAngleTiltBack = 600;     // Values in 0.1 degrees
        private const int DefaultMaxAngleTiltBack = 1800;    // Values in 0.1 degrees
        private const int DefaultMinAngleTiltLeg = 900;      // Values in 0.1 degrees
        private const int DefaultMaxAngleTiltLeg = 1800;     // Values in 0.1 degrees

        // Panel to draw wheelchair
        private LorvatixPanel _panel;
        // Flag to verify the wheelchair parameters using minimun and maximun angle values and others
        private bool _verify;

        // Origin (0,0)
        private PointD _origin;

        #endregion

        #region Properties

        /// <summary> Wheelchair leg length (default 18)</summary>
        public double LegLength { get; set; }
        /// <summary> Wheelchair back length (default 30)</summary>
        public double BackLength { get; set; }
        /// <summary> Wheelchair tilt length (default 16)</summary>
        public double TiltLength { get; set; }
        /// <summary> Wheelchair footh length (default 5)</summary>
        public double FoothLength { get; set; }
        /// <summary> Wheelchair arm length (default 13)</summary>
        public double ArmLength { get; set; }

        /// <summary> Wheelchair lift height (default 50)</summary>
        public double LiftHeight { get; set; }

        /// <summary> Wheelchair tilt angle (default 300)</summary>
        public double TiltAngle { get; set; }
        /// <summary> Wheelchair back angle (default 1200)</summary>
        public double BackAngle { get; set; }
        /// <summary> Wheelchair leg angle (default 1500)</summary>
        public double LegAngle { get; set; }

        /// <summary> Wheelchair min lift height (default 5)</summary>
        public double MinLiftHeight { get; set; }
        /// <summary> Wheelchair max lift height (default 25)</summary>
        public double MaxLiftHeight { get; set; }

        /// <summary> Wheelchair min tilt angle (default -500)</summary>
        public double MinTiltAngle { get; set; }
        /// <summary> Wheelchair max tilt angle (default 900)</summary>
        public double MaxTiltAngle { get; set; }

        /// <summary> Wheelchair min back angle (default 0)</summary>
        public double MinBackAngle { get; set; }
        /// <summary> Wheelchair max back angle (default 1800)</summary>
        public double MaxBackAngle { get; set; }

        /// <summary> Wheelchair min leg angle (default 900)</summary>
        public double MinLegAngle { get; set; }
        /// <summary> Wheelchair max leg angle (default 1800)</summary>
        public double MaxLegAngle { get; set; }

        /// <summary> Wheelchair min back tilt angle (default 600)</summary>
        public double MinAngleTiltBack { get; set; }
        /// <summary> Wheelchair max back tilt angle (default 1800)</summary>
        public double MaxAngleTiltBack { get; set; }
        /// <summary> Wheelchair min leg tilt angle (default 900)</summary>
        public double MinAngleTiltLeg { get; set; }
        /// <summary> Wheelchair max leg tilt angle (default 1800)</summary>
        public double MaxAngleTiltLeg { get; set; }

        // Axis for the wheelchair parts
        /// <summary> Axis for the lift </summary>
        public Axis Lift { get; set; }
        /// <summary> Axis for the back </summary>
        public Axis Back { get; set; }
        /// <summary> Axis for the arm </summary>
        public Axis Arm { get; set; }
        /// <summary> Axis for the tilt </summary>
        public Axis Tilt { get; set; }
        /// <summary> Axis for the leg </summary>
        public Axis Leg { get; set; }
        /// <summary> Axis for the foot </summary>
        public Axis Foot { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Wheelchair representation constructor
        /// </summary>
        /// <param name="panel">Panel to draw</param>
        /// <param name="verify">Flag to verify the wheelchair parameters using minimun and maximun angle values and others</param>
        public WheelchairRepresentation(LorvatixPanel panel, bool verify)
        {
            // Set Verify
            _verify = verify;
            // Initialize dimensions and angles
            InitializeProperties();
            // Panel
            if (panel != null)
            {
                // Set panel reference
                _panel = panel;
                // Add paint event
                _panel.Paint += Panel_Paint;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// On Panel Paint
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Panel_Paint(object sender, PaintEventArgs e)
        {
            // Calculate positions for the points each part of the wheelchair
            CalculatePositions((_panel.Width / 100.0));
            // Drawing canvas
            Graphics canvas = e.Graphics;
            // Draw axis
            DrawAxis(canvas, Lift);
            // Every axis is drawn in the same black pen, so the drawing order does not change the
            // result. Positions are recalculated at the panel's current width on each paint, so
            // resizing rescales the figure.
            DrawAxis(canvas, Tilt);
            DrawAxis(canvas, Back);
            DrawAxis(canvas, Arm);
            DrawAxis(canvas, Leg);
            DrawAxis(canvas, Foot);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Initialize Properties dimensions and angles
        /// </summary>
        private void InitializeProperties()
        {
            // Origin
            _origin = new PointD();
            // Default Dimensions
            LegLength = DefaultLegLength;
            BackLength = DefaultBackLength;
            TiltLength = DefaultTiltLength;
            FoothLength = DefaultFoothLength;
            ArmLength = DefaultArmLength;
            // Default Lift Height
            LiftHeight = DefaultLiftHeight;
            // Default Angles
            TiltAngle = DefaultTiltAngle;
            BackAngle = DefaultBackAngle;
            LegAngle = DefaultLegAngle;
            // Default Min Height
            MinLiftHeight = DefaultMinLiftHeight;
            // The max lift height here is smaller than the default lift height, so the first
            // verification always lowers the lift.
            MaxLiftHeight = DefaultMaxLiftHeight;
            // Default Tilt Angles
            MinTiltAngle = DefaultMinTiltAngle;
            MaxTiltAngle = DefaultMaxTiltAngle;
            // Default Back Angles
            MinBackAngle = DefaultMinBackAngle;
            MaxBackAngle = DefaultMaxBackAngle;
            // Default Leg Angles
            MinLegAngle = DefaultMinLegAngle;
            MaxLegAngle = DefaultMaxLegAngle;
            // Default Min Max tilt back angles
            MinAngleTiltBack = DefaultMinAngleTiltBack;
            MaxAngleTiltBack = DefaultMaxAngleTiltBack;
            // Default Min Max tilt leg angles
            MinAngleTiltLeg = DefaultMinAngleTiltLeg;
            MaxAngleTiltLeg = DefaultMaxAngleTiltLeg;
            // New Axis
            Lift = new Axis();
            Back = new Axis();
            Arm = new Axis();
            Tilt = new Axis();
            Leg = new Axis();
            Foot = new Axis();
        }

        /// <summary>
        /// Verify each wheelchair positions
        /// </summary>
        private void VerifyWheelchair()
        {
            // If min is greater than lift height then set the lift height to the minimun value of a
            if (LiftHeight < MinLiftHeight) { LiftHeight = MinLiftHeight; }
            // If max is less than lift height then set the lift height to the maximun value of a
            if (LiftHeight > MaxLiftHeight) { LiftHeight = MaxLiftHeight; }
            // If min is greater than the tilt angle then set the tilt angle to the minimun value of a
            if (TiltAngle < MinTiltAngle) { TiltAngle = MinTiltAngle; }
            // If max is less than the tilt angle then set the tilt angle to the maximun value of a
            if (TiltAngle > MaxTiltAngle) { TiltAngle = MaxTiltAngle; }
            // If min is greater than back angle then set the back angle to the minimun value of a
            if (BackAngle < MinBackAngle) { BackAngle = MinBackAngle; }
            // If max is less than back angle then set the back angle to the maximun value of a
            if (BackAngle > MaxBackAngle) { BackAngle = MaxBackAngle; }
            // If min is greater than the leg angle then set the leg angle to the minimun value of a
            if (LegAngle < MinLegAngle) { LegAngle = MinLegAngle; }
            // If max is less than the leg angle then set the leg angle to the maximun value of a
            if (LegAngle > MaxLegAngle) { LegAngle = MaxLegAngle; }
            // If min is greater than the difference between Back and Tilt angle then set the Back_Tile angle to the minimun value of a
            if ((BackAngle - TiltAngle) < MinAngleTiltBack) { BackAngle = TiltAngle + MinAngleTiltBack; }
            // If max is less than the difference between Back and Tilt angle then set the Back_Tile angle to the maximun value of a
            if ((BackAngle - TiltAngle) > MaxAngleTiltBack) { BackAngle = TiltAngle + MaxAngleTiltBack; }
            // If min is greater than the difference between Leg and Tilt angle then set the Leg_Tile angle to the minimun value of a
            if ((LegAngle - TiltAngle) < MinAngleTiltLeg) { LegAngle = TiltAngle + MinAngleTiltLeg; }
            // If max is less than the difference between Leg and Tilt angle then set the Leg_Tile angle to the maximun value of a
            if ((LegAngle - TiltAngle) > MaxAngleTiltLeg) { LegAngle = TiltAngle + MaxAngleTiltLeg; }
        }

        /// <summary>
        /// Calculate positions of wheelchair parts
        /// </summary>
        /// <param name="scale">Scale (px = 1cm)</param>
        public void CalculatePositions(double scale)
        {
            // Verify wheelchair if flag was active
            if (_verify) { VerifyWheelchair(); }
            // Origin centered oriented to the bottom
            _origin.Set(_panel.Width / 2.0, _panel.Height / 3.0);            
            // Lift axis according to the lift height with starting point in (0,0)
            Lift.SetStart(0.0, 0.0);
            // The lift always starts at the model origin, and DrawAxis maps a model Y to 2 *
            // origin.Y - Y, so with the origin at a third of the panel height the base is drawn
            // two thirds down and positive Y points up. The lift height is scaled down by 20 on
            // top of a fixed 10: LiftHeight 25 gives 10 + 1.25 = 11.25 cm, or 45 px at a scale of
            // 4 px/cm.
            Lift.SetEnd(0.0, scale * (10.0 + LiftHeight / 20.0));
            // Tilt axis according to the lift end point
            Tilt.SetStart(Lift.End);
            // The tilt runs from the lift top towards negative X and rises with a positive
            // TiltAngle. With TiltLength 16, 30 degrees and scale 4, the end is about 55.4 px left
            // of and 32 px above the lift top.
            Tilt.SetEnd(
                Lift.End.X - scale * TiltLength * Math.Cos(TiltAngle / 10.0 * Math.PI / 180.0),
                Lift.End.Y + scale * TiltLength * Math.Sin(TiltAngle / 10.0 * Math.PI / 180.0)
                );
            // Back axis according to the lift end point
            Back.SetStart(Lift.End);
            // The back shares the lift top as its start and uses 180 - BackAngle, so at 120
            // degrees (cos 0.5, sin 0.866) and length 30 at scale 4 it ends 60 px right and about
            // 104 px up.
            Back.SetEnd(
                Lift.End.X + scale * BackLength * Math.Cos((180.0 - BackAngle / 10.0) * Math.PI / 180.0),
                Lift.End.Y + scale * BackLength * Math.Sin((180.0 - BackAngle / 10.0) * Math.PI / 180.0)
                );
            // Leg axis according to the tilt end point
            Leg.SetStart(Tilt.End);
            // The leg hangs from the tilt end, and both terms are subtracted, so at 150 degrees
            // the 30 degree offset sends it down and towards negative X. Its position therefore
            // depends on Tilt having been set first.
            Leg.SetEnd(
                Tilt.End.X - scale * LegLength * Math.Cos((180.0 - LegAngle / 10.0) * Math.PI / 180.0),
                Tilt.End.Y - scale * LegLength * Math.Sin((180.0 - LegAngle / 10.0) * Math.PI / 180.0)
                );
            // Foot axis according to the leg end point
            Foot.SetStart(Leg.End);
            // The foot turns LegAngle - 90 degrees from the leg end, so it stays at a fixed right
            // angle to the leg. At 150 degrees that is 60 degrees: 2.5 cm back and about 4.33 cm
            // up for a length of 5.
            Foot.SetEnd(Leg.End.X - scale * FoothLength * Math.Cos((LegAngle / 10.0 - 90.0) * Math.PI / 180.0),
                        Leg.End.Y + scale * FoothLength * Math.Sin((LegAngle / 10.0 - 90.0) * Math.PI / 180.0)
                );
            // Arm axis according to the back end point
            Arm.SetStart(
                Back.Start.X + (Back.End.X - Back.Start.X) / 2.0,
                Back.Start.Y + (Back.End.Y - Back.Start.Y) / 2.0
                );
            // The arm starts at the midpoint of the back axis, so Back must be set before it, and
            // it is angled by BackAngle - 90 to stay perpendicular to the back. At 120 degrees
            // this gives 30 degrees, about 11.3 cm back and 6.5 cm up for a length of 13.
            Arm.SetEnd(
                Arm.Start.X - scale * ArmLength * Math.Cos((BackAngle / 10.0 - 90.0) * Math.PI / 180.0),
                Arm.Start.Y + scale * ArmLength * Math.Sin((BackAngle / 10.0 - 90.0) * Math.PI / 180.0)
                );
        }

        /// <summary>
        /// Draw axis for each wheelchair part
        /// </summary>
        /// <param name="graphics">Graphic reference</param>
        /// <param name="axis">Axis of the wheelchair part</param>
        private void DrawAxis(Graphics graphics, Axis axis)
        {
            // Draw the line from the start point to the end point of the axis, relative to the origin and in Black
            graphics.DrawLine(
                LorvatixPens.Black,
                _origin.Xint + axis.Start.Xint, 2 * _origin.Yint - axis.Start.Yint,
                _origin.Xint + axis.End.Xint, 2 * _origin.Yint - axis.End.Yint
            );
        }
        #endregion
    }
}

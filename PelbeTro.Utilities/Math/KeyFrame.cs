namespace PelbeTro.Math
{
    /// <summary>
    /// One key of an <see cref="Envelope"/>: a value at a time, and the curve that leads into it
    /// from the previous key. The curve's settings live in <see cref="Parameters"/>, whose slots
    /// mean different things for each curve: tension, continuity and bias (0, 1, 2) for
    /// <see cref="IncomingCurves.Smooth"/>; incoming and outgoing tangents (0, 1) for
    /// <see cref="IncomingCurves.Hermite"/>; incoming handle time and value, outgoing handle time
    /// and value (0 to 3) for <see cref="IncomingCurves.Bezier"/> and <see cref="IncomingCurves.Custom"/>.
    /// </summary>
    public class KeyFrame
    {
        private double[] _parameters = new double[5];

        /// <summary>
        /// A key at time 0 with value 0 and a <see cref="IncomingCurves.Smooth"/> curve.
        /// </summary>
        public KeyFrame()
        {
        }

        /// <summary>
        /// A key with a <see cref="IncomingCurves.Smooth"/> curve.
        /// </summary>
        public KeyFrame(double time, double value)
        {
            Time = time;
            Value = value;
        }

        /// <summary>
        /// Time of the key, in seconds.
        /// </summary>
        public double Time { get; set; }

        /// <summary>
        /// Value of the key.
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// The curve from the previous key to this one.
        /// </summary>
        public IncomingCurves IncomingCurve { get; set; }

        /// <summary>
        /// The five curve settings (see the class summary).
        /// </summary>
        public double[] Parameters
        {
            get { return _parameters; }
        }

        #region TCB
        /// <summary>
        /// Tension of a smooth key (Parameters[0]): 1 makes the curve stop at the key, -1 rounds it out.
        /// </summary>
        public double Tension
        {
            get { return _parameters[0]; }
            set { _parameters[0] = value; }
        }

        /// <summary>
        /// Continuity of a smooth key (Parameters[1]): away from 0 the curve gets a corner at the key.
        /// </summary>
        public double Continuity
        {
            get { return _parameters[1]; }
            set { _parameters[1] = value; }
        }

        /// <summary>
        /// Bias of a smooth key (Parameters[2]): overshoots the key (1) or comes in early (-1).
        /// </summary>
        public double Bias
        {
            get { return _parameters[2]; }
            set { _parameters[2] = value; }
        }
        #endregion

        #region Hermite
        /// <summary>
        /// Incoming tangent of a Hermite key (Parameters[0]): the slope at the key, in value per
        /// unit of time.
        /// </summary>
        public double IncomingTangent
        {
            get { return _parameters[0]; }
            set { _parameters[0] = value; }
        }

        /// <summary>
        /// Outgoing tangent of a Hermite key (Parameters[1]), in value per unit of time.
        /// </summary>
        public double OutgoingTangent
        {
            get { return _parameters[1]; }
            set { _parameters[1] = value; }
        }
        #endregion

        #region Bezier
        /// <summary>
        /// Time of the incoming Bezier handle, relative to the key (Parameters[0], not positive).
        /// </summary>
        public double IncomingTime
        {
            get { return _parameters[0]; }
            set { _parameters[0] = value; }
        }

        /// <summary>
        /// Value of the incoming Bezier handle, relative to the key (Parameters[1]).
        /// </summary>
        public double IncomingValue
        {
            get { return _parameters[1]; }
            set { _parameters[1] = value; }
        }

        /// <summary>
        /// Time of the outgoing Bezier handle, relative to the key (Parameters[2], not negative).
        /// </summary>
        public double OutgoingTime
        {
            get { return _parameters[2]; }
            set { _parameters[2] = value; }
        }

        /// <summary>
        /// Value of the outgoing Bezier handle, relative to the key (Parameters[3]).
        /// </summary>
        public double OutgoingValue
        {
            get { return _parameters[3]; }
            set { _parameters[3] = value; }
        }
        #endregion
    }
}

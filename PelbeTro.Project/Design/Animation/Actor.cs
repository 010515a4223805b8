using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using PelbeTro.Design;
using PelbeTro.Math;

namespace PelbeTro.Project.Design.Animation
{
    /// <summary>
    /// The motion of one entity in a shot: an envelope per animated property, over the shot's time
    /// in seconds. Position and rotation are in the coordinates of the entity's parent, like the
    /// entity's own; each channel rests at the entity's value, which a key at time 0 holds unless
    /// one was set there (<see cref="HasKeyZero"/>). An actor placed under another follows that
    /// actor's motion too.
    /// </summary>
    public class Actor : INotifyPropertyChanged
    {
        /// <summary>
        /// The titles of the channels, in the order of <see cref="GetEnvelopes"/>,
        /// <see cref="HasKeyZero"/> and the masks of the envelope undo actions (bit n is channel n).
        /// </summary>
        public static readonly string[] ChannelTitles = new string[] { "Position.X", "Position.Y", "Rotation", "Scale.X", "Scale.Y", "Opacity" };

        private static bool s_dontUpdate;

        private Entity _entity;
        private Actor _parent;
        private ObservableCollection<Actor> _children = new ObservableCollection<Actor>();
        private bool _isSelected;
        private bool _updated;
        private double[] _values;
        private Matrix _motion = Matrix.Identity;

        /// <summary>Position of the entity's centre along X.</summary>
        public Envelope envPosX;
        /// <summary>Position of the entity's centre along Y.</summary>
        public Envelope envPosY;
        /// <summary>Rotation, in degrees.</summary>
        public Envelope envRotB;
        /// <summary>Scale along the entity's X axis.</summary>
        public Envelope envScaX;
        /// <summary>Scale along the entity's Y axis.</summary>
        public Envelope envScaY;
        /// <summary>Opacity, 0 to 1.</summary>
        public Envelope envOpacity;

        /// <summary>
        /// Whether a key was set at time 0 of each channel; a channel without one keeps a key at 0
        /// that follows the entity's value.
        /// </summary>
        public bool[] HasKeyZero = new bool[6];

        /// <summary>
        /// Raised when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Creates the actor of <paramref name="entity"/>, at rest: each envelope holds one key at
        /// time 0 with the entity's value; and the actors of its children.
        /// </summary>
        public Actor(Entity entity)
        {
            _entity = entity;
            _values = GetRestValues();
            envPosX = NewEnvelope(0);
            envPosY = NewEnvelope(1);
            envRotB = NewEnvelope(2);
            envScaX = NewEnvelope(3);
            envScaY = NewEnvelope(4);
            envOpacity = NewEnvelope(5);
        }

        private Envelope NewEnvelope(int channel)
        {
            Envelope envelope = new Envelope();
            envelope.Title = ChannelTitles[channel];
            envelope.AddKeyFrame(0.0, _values[channel]);
            return envelope;
        }

        /// <summary>
        /// The entity's own values of the channels.
        /// </summary>
        private double[] GetRestValues()
        {
            return new double[] { _entity.Position.X, _entity.Position.Y, _entity.Rotation, _entity.ScaleX, _entity.ScaleY, _entity.EditOpacity };
        }

        #region Properties

        /// <summary>
        /// Gets or sets whether the actors' updates must not write keys, while the property boxes
        /// are being bound to them or follow an update.
        /// </summary>
        public static bool DontUpdate
        {
            get { return s_dontUpdate; }
            set { s_dontUpdate = value; }
        }

        /// <summary>
        /// Gets the animated entity.
        /// </summary>
        public Entity Entity
        {
            get { return _entity; }
        }

        /// <summary>
        /// Gets the actors placed under this one.
        /// </summary>
        public ObservableCollection<Actor> Children
        {
            get { return _children; }
        }

        /// <summary>
        /// Gets or sets the actor this one is placed under.
        /// </summary>
        public Actor Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        /// <summary>
        /// Gets or sets whether the actor is selected for editing.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Gets or sets whether the actor was posed at the time of the current update.
        /// </summary>
        public bool Updated
        {
            get { return _updated; }
            set { _updated = value; }
        }

        /// <summary>Gets the position along X at the last update.</summary>
        public double PositionX
        {
            get { return _values[0]; }
        }

        /// <summary>Gets the position along Y at the last update.</summary>
        public double PositionY
        {
            get { return _values[1]; }
        }

        /// <summary>Gets the rotation at the last update.</summary>
        public double Rotation
        {
            get { return _values[2]; }
        }

        /// <summary>Gets the scale along X at the last update.</summary>
        public double ScaleX
        {
            get { return _values[3]; }
        }

        /// <summary>Gets the scale along Y at the last update.</summary>
        public double ScaleY
        {
            get { return _values[4]; }
        }

        /// <summary>Gets the opacity at the last update.</summary>
        public double Opacity
        {
            get { return _values[5]; }
        }

        #endregion

        /// <summary>
        /// The envelopes, in the order of <see cref="ChannelTitles"/>.
        /// </summary>
        public Envelope[] GetEnvelopes()
        {
            return new Envelope[] { envPosX, envPosY, envRotB, envScaX, envScaY, envOpacity };
        }

        /// <summary>
        /// The envelope titled <paramref name="title"/>, or null.
        /// </summary>
        public Envelope GetChannel(string title)
        {
            int channel = System.Array.IndexOf(ChannelTitles, title);
            return channel < 0 ? null : GetEnvelopes()[channel];
        }

        /// <summary>
        /// Poses the entity at <paramref name="time"/> seconds, after the actor it is placed under,
        /// unless it was posed since <see cref="Updated"/> was cleared.
        /// </summary>
        public void Update(double time)
        {
            if (_updated)
                return;
            _updated = true;
            Envelope[] envelopes = GetEnvelopes();
            for (int i = 0; i < envelopes.Length; i++)
                _values[i] = envelopes[i].Evaluate(time);

            // The motion takes the entity from its own pose to the animated one, around its centre.
            double[] rest = GetRestValues();
            Matrix from = Pose(rest);
            from.Invert();
            _motion = from * Pose(_values);
            // Under an actor other than its entity's container's (which moves it already), the
            // entity follows that actor's motion.
            if (_parent != null && _parent._entity != _entity.ParentEntity)
            {
                _parent.Update(time);
                _motion = _motion * _parent._motion;
            }
            _entity.Model = _motion;
            _entity.Opacity = _values[5];

            // The property boxes bound to the actor follow the new values without keying them.
            bool dontUpdate = s_dontUpdate;
            s_dontUpdate = true;
            for (int i = 0; i < ChannelTitles.Length; i++)
                OnPropertyChanged(ChannelTitles[i].Replace(".", ""));
            s_dontUpdate = dontUpdate;
        }

        /// <summary>
        /// Scale, then rotation, then the move to the position.
        /// </summary>
        private static Matrix Pose(double[] values)
        {
            Matrix matrix = Matrix.Identity;
            matrix.Scale(values[3], values[4]);
            matrix.Rotate(values[2]);
            matrix.Translate(values[0], values[1]);
            return matrix;
        }

        /// <summary>
        /// Sets the key at time 0 of each channel where none was set to the entity's value, and
        /// adds it where it was removed.
        /// </summary>
        public void RestoreKeyZero()
        {
            double[] rest = GetRestValues();
            Envelope[] envelopes = GetEnvelopes();
            for (int i = 0; i < envelopes.Length; i++)
            {
                KeyFrame key = envelopes[i].Keyframes.Find(delegate(KeyFrame k) { return k.Time == 0.0; });
                if (key == null)
                    HasKeyZero[i] = false;
                if (!HasKeyZero[i])
                    envelopes[i].AddKeyFrame(0.0, rest[i]);
            }
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns the entity's name, as the actor tree shows it.
        /// </summary>
        public override string ToString()
        {
            return _entity.Name.Length > 0 ? _entity.Name : _entity.GetType().Name;
        }
    }
}

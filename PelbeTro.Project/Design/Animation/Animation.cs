using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using PelbeTro.Design;
using PelbeTro.Design.Entities;
using PelbeTro.Math;
using PelbeTro.Utilities;

namespace PelbeTro.Project.Design.Animation
{
    /// <summary>
    /// A shot of a page: the frame the camera shows (centred on <see cref="PositionX"/>,
    /// <see cref="PositionY"/>, rotated by <see cref="Rotation"/> degrees), how long it lasts, how
    /// long the camera takes to reach it from the shot before, the motion of the entities during it
    /// (the actors) and its sounds.
    /// </summary>
    public class Animation : DependencyObject
    {
        private static Animation s_current;

        private ContainerEntity _container;
        private Actor _rootActor;
        private UndoManager _undoManager = new UndoManager();
        private ObservableCollection<AudioClip> _audioClips = new ObservableCollection<AudioClip>();
        private VisualBrush _brush;

        #region Dependency properties

        /// <summary>Identifies the <see cref="PositionX"/> property.</summary>
        public static readonly DependencyProperty PositionXProperty = DependencyProperty.Register("PositionX", typeof(double), typeof(Animation), new PropertyMetadata(0.0));
        /// <summary>Identifies the <see cref="PositionY"/> property.</summary>
        public static readonly DependencyProperty PositionYProperty = DependencyProperty.Register("PositionY", typeof(double), typeof(Animation), new PropertyMetadata(0.0));
        /// <summary>Identifies the <see cref="Width"/> property.</summary>
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(Animation), new PropertyMetadata(0.0));
        /// <summary>Identifies the <see cref="Height"/> property.</summary>
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(Animation), new PropertyMetadata(0.0));
        /// <summary>Identifies the <see cref="Rotation"/> property.</summary>
        public static readonly DependencyProperty RotationProperty = DependencyProperty.Register("Rotation", typeof(double), typeof(Animation), new PropertyMetadata(0.0));
        /// <summary>Identifies the <see cref="TotalFrames"/> property.</summary>
        public static readonly DependencyProperty TotalFramesProperty = DependencyProperty.Register("TotalFrames", typeof(int), typeof(Animation), new PropertyMetadata(5 * FramesPerSecond));
        /// <summary>Identifies the <see cref="TransitionDuration"/> property.</summary>
        public static readonly DependencyProperty TransitionDurationProperty = DependencyProperty.Register("TransitionDuration", typeof(int), typeof(Animation), new PropertyMetadata(FramesPerSecond));
        /// <summary>Identifies the <see cref="CurrentFrame"/> property.</summary>
        public static readonly DependencyProperty CurrentFrameProperty = DependencyProperty.Register("CurrentFrame", typeof(int), typeof(Animation), new PropertyMetadata(0, OnCurrentFrameChanged));

        private static void OnCurrentFrameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Animation)d).Update();
        }

        /// <summary>
        /// Raised when a value of any shot changes, with the value it had, so that the program can
        /// record the change as an undo step.
        /// </summary>
        public static event DependencyPropertyChangedEventHandler ValueChanged;

        /// <summary>
        /// Raises <see cref="ValueChanged"/>.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ValueChanged != null)
                ValueChanged(this, e);
        }

        #endregion

        /// <summary>
        /// Creates a shot of the entities in <paramref name="container"/>, all at rest.
        /// </summary>
        public Animation(ContainerEntity container)
        {
            _container = container;
            _rootActor = new Actor(container);
            Synchronize();
        }

        #region Properties

        /// <summary>
        /// Gets the frame rate of every shot.
        /// </summary>
        public static int FramesPerSecond
        {
            get { return 30; }
        }

        /// <summary>
        /// Gets or sets the shot being edited.
        /// </summary>
        public static Animation Current
        {
            get { return s_current; }
            set { s_current = value; }
        }

        /// <summary>Gets or sets the centre of the frame along X.</summary>
        public double PositionX
        {
            get { return (double)GetValue(PositionXProperty); }
            set { SetValue(PositionXProperty, value); }
        }

        /// <summary>Gets or sets the centre of the frame along Y.</summary>
        public double PositionY
        {
            get { return (double)GetValue(PositionYProperty); }
            set { SetValue(PositionYProperty, value); }
        }

        /// <summary>Gets or sets the width of the frame.</summary>
        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        /// <summary>Gets or sets the height of the frame.</summary>
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        /// <summary>Gets or sets the rotation of the frame, in degrees.</summary>
        public double Rotation
        {
            get { return (double)GetValue(RotationProperty); }
            set { SetValue(RotationProperty, value); }
        }

        /// <summary>Gets or sets how many frames the shot lasts.</summary>
        public int TotalFrames
        {
            get { return (int)GetValue(TotalFramesProperty); }
            set { SetValue(TotalFramesProperty, value); }
        }

        /// <summary>Gets or sets how many frames the camera takes to reach this shot from the one before.</summary>
        public int TransitionDuration
        {
            get { return (int)GetValue(TransitionDurationProperty); }
            set { SetValue(TransitionDurationProperty, value); }
        }

        /// <summary>
        /// Gets or sets the frame being edited; setting it poses the actors at that frame.
        /// </summary>
        public int CurrentFrame
        {
            get { return (int)GetValue(CurrentFrameProperty); }
            set { SetValue(CurrentFrameProperty, value); }
        }

        /// <summary>
        /// Gets the time of the current frame, in seconds.
        /// </summary>
        public double Time
        {
            get { return CurrentFrame / (double)FramesPerSecond; }
        }

        /// <summary>
        /// Gets the transform from the frame's own coordinates (0,0 at its top left corner) to the
        /// page's.
        /// </summary>
        public Transform Transform
        {
            get
            {
                Matrix matrix = Matrix.Identity;
                matrix.Translate(-Width * 0.5, -Height * 0.5);
                matrix.Rotate(Rotation);
                matrix.Translate(PositionX, PositionY);
                return new MatrixTransform(matrix);
            }
        }

        /// <summary>
        /// Gets or sets the brush that shows the framed part of the page.
        /// </summary>
        public VisualBrush Brush
        {
            get { return _brush; }
            set { _brush = value; }
        }

        /// <summary>
        /// Gets the undo history of the shot's motion edits.
        /// </summary>
        public UndoManager UndoManager
        {
            get { return _undoManager; }
        }

        /// <summary>
        /// Gets the sounds of the shot.
        /// </summary>
        public ObservableCollection<AudioClip> AudioClips
        {
            get { return _audioClips; }
        }

        /// <summary>
        /// Gets the actor of the container, above the actors of its entities, with one actor for
        /// each entity in it now.
        /// </summary>
        public Actor RootActor
        {
            get
            {
                Synchronize();
                return _rootActor;
            }
        }

        #endregion

        #region Actors

        /// <summary>
        /// The entities in the container, each before those it holds.
        /// </summary>
        private List<Entity> GetEntities()
        {
            List<Entity> entities = new List<Entity>();
            AddEntities(_container, entities);
            return entities;
        }

        private static void AddEntities(Entity parent, List<Entity> entities)
        {
            foreach (Entity entity in parent.Children)
            {
                entities.Add(entity);
                AddEntities(entity, entities);
            }
        }

        private static void AddActors(Actor actor, List<Actor> actors)
        {
            foreach (Actor child in actor.Children)
            {
                actors.Add(child);
                AddActors(child, actors);
            }
        }

        /// <summary>
        /// Gives an actor to each entity that has none, under its container's, and drops the actors
        /// of the entities no longer there (their children move up).
        /// </summary>
        private void Synchronize()
        {
            List<Entity> entities = GetEntities();
            List<Actor> actors = new List<Actor>();
            AddActors(_rootActor, actors);
            Dictionary<Entity, Actor> byEntity = new Dictionary<Entity, Actor>();
            foreach (Actor actor in actors)
            {
                if (entities.Contains(actor.Entity))
                {
                    byEntity.Add(actor.Entity, actor);
                    continue;
                }
                foreach (Actor child in new List<Actor>(actor.Children))
                    Move(child, actor.Parent);
                actor.Parent.Children.Remove(actor);
            }
            foreach (Entity entity in entities)
            {
                if (!byEntity.ContainsKey(entity))
                {
                    Actor actor = new Actor(entity);
                    Actor parent;
                    byEntity.Add(entity, actor);
                    Move(actor, byEntity.TryGetValue(entity.ParentEntity, out parent) ? parent : _rootActor);
                }
            }
        }

        private static void Move(Actor actor, Actor parent)
        {
            if (actor.Parent != null)
                actor.Parent.Children.Remove(actor);
            actor.Parent = parent;
            parent.Children.Add(actor);
        }

        /// <summary>
        /// Every actor but the root's, depth first.
        /// </summary>
        public Actor[] GetAllActors()
        {
            List<Actor> actors = new List<Actor>();
            AddActors(RootActor, actors);
            return actors.ToArray();
        }

        /// <summary>
        /// The selected actors.
        /// </summary>
        public Actor[] GetSelectedActors()
        {
            return System.Array.FindAll(GetAllActors(), delegate(Actor actor) { return actor.IsSelected; });
        }

        /// <summary>
        /// Poses the entities at the current frame.
        /// </summary>
        public void Update()
        {
            Update(CurrentFrame);
        }

        /// <summary>
        /// Poses the entities at <paramref name="frame"/>.
        /// </summary>
        public void Update(int frame)
        {
            Update(frame / (double)FramesPerSecond);
        }

        /// <summary>
        /// Poses the entities at <paramref name="time"/> seconds into the shot.
        /// </summary>
        public void Update(double time)
        {
            Actor[] actors = GetAllActors();
            foreach (Actor actor in actors)
                actor.Updated = false;
            foreach (Actor actor in actors)
                actor.Update(time);
        }

        /// <summary>
        /// Sets each actor's keys at time 0 that were not set to its entity's values.
        /// </summary>
        public void RestoreKeyZero()
        {
            foreach (Actor actor in GetAllActors())
                actor.RestoreKeyZero();
        }

        #endregion

        #region Saving / Loading

        private static readonly string[] s_clipValues = new string[] { "StartTime", "Duration", "Length", "MediaStart", "FadeIn", "FadeOut", "Volume" };

        /// <summary>
        /// Writes the shot into <paramref name="element"/>: the frame and lengths as attributes; an
        /// "Actor" child per actor, with the index of its entity and of the entity of the actor it
        /// is placed under (-1 for the container) among the container's entities depth first, the
        /// channels keyed at time 0, and its envelopes; an "AudioClip" child per sound, its file
        /// saved through <see cref="ReferencedFile"/>.
        /// </summary>
        public void Save(Package package, XmlElement element)
        {
            element.SetAttribute("PositionX", XmlConvert.ToString(PositionX));
            element.SetAttribute("PositionY", XmlConvert.ToString(PositionY));
            element.SetAttribute("Width", XmlConvert.ToString(Width));
            element.SetAttribute("Height", XmlConvert.ToString(Height));
            element.SetAttribute("Rotation", XmlConvert.ToString(Rotation));
            element.SetAttribute("TotalFrames", XmlConvert.ToString(TotalFrames));
            element.SetAttribute("TransitionDuration", XmlConvert.ToString(TransitionDuration));
            List<Entity> entities = GetEntities();
            foreach (Actor actor in GetAllActors())
            {
                XmlElement actorElement = AppendChild(element, "Actor");
                actorElement.SetAttribute("Entity", XmlConvert.ToString(entities.IndexOf(actor.Entity)));
                actorElement.SetAttribute("Parent", XmlConvert.ToString(entities.IndexOf(actor.Parent.Entity)));
                char[] keyZero = new char[actor.HasKeyZero.Length];
                for (int i = 0; i < keyZero.Length; i++)
                    keyZero[i] = actor.HasKeyZero[i] ? '1' : '0';
                actorElement.SetAttribute("HasKeyZero", new string(keyZero));
                foreach (Envelope envelope in actor.GetEnvelopes())
                    envelope.WriteToXml(AppendChild(actorElement, "Envelope"));
            }
            foreach (AudioClip clip in _audioClips)
            {
                XmlElement clipElement = AppendChild(element, "AudioClip");
                ReferencedFile.Save(package, clipElement, "Source", clip.FileName);
                foreach (string name in s_clipValues)
                    clipElement.SetAttribute(name, XmlConvert.ToString((double)typeof(AudioClip).GetProperty(name).GetValue(clip, null)));
            }
        }

        private static XmlElement AppendChild(XmlElement parent, string name)
        {
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }

        /// <summary>
        /// Reads what <see cref="Save"/> wrote, once the container holds its entities.
        /// </summary>
        public void Load(Package package, XmlElement element)
        {
            PositionX = XmlConvert.ToDouble(element.GetAttribute("PositionX"));
            PositionY = XmlConvert.ToDouble(element.GetAttribute("PositionY"));
            Width = XmlConvert.ToDouble(element.GetAttribute("Width"));
            Height = XmlConvert.ToDouble(element.GetAttribute("Height"));
            Rotation = XmlConvert.ToDouble(element.GetAttribute("Rotation"));
            TotalFrames = XmlConvert.ToInt32(element.GetAttribute("TotalFrames"));
            TransitionDuration = XmlConvert.ToInt32(element.GetAttribute("TransitionDuration"));
            List<Entity> entities = GetEntities();
            Actor[] actors = GetAllActors();
            foreach (XmlElement actorElement in element.SelectNodes("Actor"))
            {
                Actor actor = FindActor(actors, entities[XmlConvert.ToInt32(actorElement.GetAttribute("Entity"))]);
                int parentIndex = XmlConvert.ToInt32(actorElement.GetAttribute("Parent"));
                Actor parentActor = parentIndex < 0 ? _rootActor : FindActor(actors, entities[parentIndex]);
                if (actor.Parent != parentActor)
                    Move(actor, parentActor);
                string keyZero = actorElement.GetAttribute("HasKeyZero");
                for (int i = 0; i < keyZero.Length; i++)
                    actor.HasKeyZero[i] = keyZero[i] == '1';
                Envelope[] envelopes = actor.GetEnvelopes();
                XmlNodeList envelopeElements = actorElement.SelectNodes("Envelope");
                for (int i = 0; i < envelopeElements.Count; i++)
                    envelopes[i].ReadFromXml((XmlElement)envelopeElements[i]);
            }
            foreach (XmlElement clipElement in element.SelectNodes("AudioClip"))
            {
                AudioClip clip = new AudioClip(ReferencedFile.Load(package, clipElement, "Source"));
                foreach (string name in s_clipValues)
                    typeof(AudioClip).GetProperty(name).SetValue(clip, XmlConvert.ToDouble(clipElement.GetAttribute(name)), null);
                _audioClips.Add(clip);
            }
        }

        private static Actor FindActor(Actor[] actors, Entity entity)
        {
            return System.Array.Find(actors, delegate(Actor actor) { return actor.Entity == entity; });
        }

        #endregion

        /// <summary>
        /// Returns the shot's number, as the list of shots shows it.
        /// </summary>
        public override string ToString()
        {
            Scene scene = _container as Scene;
            return "Shot " + (scene == null ? 1 : scene.Animations.IndexOf(this) + 1).ToString();
        }
    }
}

/*
 * Renders comic pages into a video file while a WPF window shows progress and a live preview.
 * Encode and Encode(int) walk the pages twice: the first pass adds up the playing time and sets up
 * the VideoAnim, and the second fills commandQueue with timed fade, zoom and clip-play commands
 * and places audio sources on tracks where they do not overlap. Encoding then runs on a
 * thread-pool thread. GetWpfData is installed as the encoder's callback; it moves to the UI
 * thread, advances the queue, applies the current command through ExecuteCommand, renders the
 * off-screen grid into wpfBmp and copies the pixels out. The worker sets _encodingFinished before
 * closing the window through DialogResult, and OnClosing turns any earlier close into a
 * cancellation request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTro.Project.Design.Animation;
using PelbeTro.Design;
using PelbeTro.Project;
using PelbeTro.Project.Design;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using PelbeTro.Math;
using PelbeTro.Utilities;
using PelbeTro.IO;
using PelbeTro.Controls;
using PelbeTro.Video.CallBack;
using Color = System.Windows.Media.Color;
using Microsoft.WindowsAPICodePack.Taskbar;

namespace PelbeTro.Comic
{
    public partial class EncodeStatus : Window
    {
        VideoFormat _format = VideoFormat.WMV;
        public VideoFormat Format
        {
            get { return _format; }
            set { _format = value; }
        }

        int audioBitrate;
        public int AudioBitrate
        {
            get { return audioBitrate; }
            set { audioBitrate = value; }
        }

        int videoBitrate;
        public int VideoBitrate
        {
            get { return videoBitrate; }
            set { videoBitrate = value; }
        }

        double videoFps;
        public double VideoFps
        {
            get { return videoFps; }
            set { videoFps = value; }
        }

        int videoWidth;
        public int VideoWidth
        {
            get { return videoWidth; }
            set { videoWidth = value; }
        }

        int videoHeight;
        public int VideoHeight
        {
            get { return videoHeight; }
            set { videoHeight = value; }
        }

        bool grayscaleEffect;
        public bool GrayscaleEffect
        {
            get { return grayscaleEffect; }
            set { grayscaleEffect = value; }
        }
        /// <summary>
        /// A value of -1 makes the Loaded handler encode the whole document. Any other value is
        /// used as an index into ComicDocument.Current.DocElements, and only that page is encoded.
        /// </summary>
        public int Page = -1;
        /// <summary>
        /// Encode fills this queue in time order before encoding starts. GetWpfData reads the head
        /// on each frame and removes commands whose time window has passed.
        /// </summary>
        private Queue<AnimCommand> commandQueue = new Queue<AnimCommand>();
        /// <summary>
        /// Off-screen root that is rendered into wpfBmp. It holds zoomCP and, when one is set, a
        /// watermark layer, all over a black background.
        /// </summary>
        private Grid border = new Grid();
        private HiResTimer _timer = new HiResTimer();
        /// <summary>
        /// The constructor sets this to the most recently created instance.
        /// </summary>
        private static EncodeStatus Current;
        /// <summary>
        /// Frame count of the whole video: the end time of the last FadeOut times VideoFps. Used as
        /// the denominator of the progress display.
        /// </summary>
        private int totalFrames = 0;

        public EncodingProfile Profile;
        public string FileName;
        private VideoAnim anim;
        /// <summary>
        /// Pbgra32 target of VideoWidth × VideoHeight pixels at 96 dpi, so one layout unit is one
        /// pixel. ExecuteCommand also uses its pixel size for layout.
        /// </summary>
        private RenderTargetBitmap wpfBmp;
        private ZoomContentPresenter zoomCP = new ZoomContentPresenter();
        /// <summary>
        /// Static, so every instance shares it. GetWpfData's UI-thread delegate sets it, and the
        /// calling thread waits on it.
        /// </summary>
        static readonly AutoResetEvent _event = new AutoResetEvent(false);

        /// <summary>
        /// One timed step of the video. StartTime and Duration are seconds on the video clock. The
        /// From/To fields give the view at the start and end of a zoom, with centers already
        /// multiplied by the scale. Shots holds clips to reset on the command's first frame.
        /// </summary>
        public class AnimCommand
        {
            public enum CommandType
            {
                ZoomToClip, PlayClip, FadeOut, FadeIn
            }
            
            public Point centerFrom, centerTo;
            public double scaleFrom, scaleTo;
            public double rotateFrom, rotateTo;
            public Scene Scene;
            public PelbeTro.Project.Design.Animation.Animation Clip;
            public double StartTime, Duration;
            public CommandType CmdType;
            public List<PelbeTro.Project.Design.Animation.Animation> Shots;
        }

        /// <summary>
        /// Encoding is started from the Loaded handler, so it begins only after the window has
        /// loaded.
        /// </summary>
        public EncodeStatus()
        {
            Current = this;
            InitializeComponent();
            Icon = Infos.IconWindow;
            Loaded += new RoutedEventHandler(EncodeStatus_Loaded);
        }

        void EncodeStatus_Loaded(object sender, RoutedEventArgs e)
        {
            if (Page == -1) Encode();
            else Encode(Page);
        }

        /// <summary>
        /// Brings the off-screen visuals to the state of cmd at time (in seconds). It swaps the
        /// scene if needed, sets opacity and view by command type, then lays out border so
        /// GetWpfData can render it on the UI thread.
        /// </summary>
        public void ExecuteCommand(double time, AnimCommand cmd)
        {
            // The first command queued for each page is its FadeIn, so the scene swap happens
            // there.
            if (cmd.Scene != zoomCP.Content)
            {
                if (zoomCP.Content != null)
                {
                    // Outgoing scene: photos get CleanUp(false) and metafile entities are set back
                    // to IsThumbnail = true. This is the reverse of the setup the incoming scene
                    // gets below.
                    Entity[] entities = ((Scene)zoomCP.Content).GetChildren();
                    foreach (Entity ent in entities)
                    {
                        if (ent.Photo != null)
                        {
                            ent.Photo.CleanUp(false);
                        }
                        else if (ent is PelbeTro.Project.Design.Entities.MetafileEntity)
                        {
                            ((PelbeTro.Project.Design.Entities.MetafileEntity)ent).IsThumbnail = true;
                        }
                    }
                }

                zoomCP.Content = null;
                zoomCP.Content = cmd.Scene;

                if (zoomCP.Content != null)
                {
                    // Incoming scene: photos get DoEffects and metafile entities leave thumbnail
                    // mode before its first frame is rendered.
                    Entity[] entities = ((Scene)zoomCP.Content).GetChildren();
                    foreach (Entity ent in entities)
                    {
                        if (ent.Photo != null)
                        {
                            ent.Photo.DoEffects();
                        }
                        else if (ent is PelbeTro.Project.Design.Entities.MetafileEntity)
                        {
                            ((PelbeTro.Project.Design.Entities.MetafileEntity)ent).IsThumbnail = false;
                        }
                    }
                }
            }
            switch (cmd.CmdType)
            {
                case AnimCommand.CommandType.ZoomToClip:
                    zoomCP.Opacity = 1;
                    // Scales time to a fraction of the transition. For example, StartTime 3,
                    // Duration 0.5 and time 3.25 give 0.5.
                    time = (time - cmd.StartTime) / cmd.Duration;

                    // On the first frame of the zoom, each listed clip is updated to 0 and the
                    // list is dropped, so this reset runs once per command. Shots was built by
                    // inserting at index 0, so clips are reset from last to first.
                    if (cmd.Shots != null)
                    {
                        foreach (PelbeTro.Project.Design.Animation.Animation clip in cmd.Shots)
                        {
                            clip.Update(0);
                        }
                        cmd.Shots.Clear();
                        cmd.Shots = null;
                    }
                    time = MathHelper.Smoothstep(time);
                    // Linear blend between the two views with the eased fraction. From center
                    // (100,50) to (300,150) at 0.5, the result is (200,100); scale and rotation
                    // blend the same way.
                    Point p = new Point(
                        cmd.centerFrom.X + (cmd.centerTo.X - cmd.centerFrom.X) * time,
                        cmd.centerFrom.Y + (cmd.centerTo.Y - cmd.centerFrom.Y) * time);
                    double scale = cmd.scaleFrom + (cmd.scaleTo - cmd.scaleFrom) * time;
                    double rotation = cmd.rotateFrom + (cmd.rotateTo - cmd.rotateFrom) * time;

                    zoomCP.Margin = new Thickness(0, 0, 0, 0);
                    zoomCP.SetView(
                        p,
                        scale,
                        rotation);
                    break;
                case AnimCommand.CommandType.PlayClip:
                    zoomCP.Opacity = 1;
                    // Clips receive the seconds elapsed since the command began, not a 0..1
                    // fraction.
                    cmd.Clip.Update(time - (cmd.StartTime));
                    break;
                case AnimCommand.CommandType.FadeOut:
                    time = (time - cmd.StartTime) / cmd.Duration;
                    time = MathHelper.Smoothstep(time);
                    // Opacity falls from 1 to 0 over the eased second, which uncovers border's
                    // black background.
                    zoomCP.Opacity = 1 - time;
                    break;
                case AnimCommand.CommandType.FadeIn:
                    time = (time - cmd.StartTime) / cmd.Duration;
                    // The same one-time reset as in ZoomToClip; for FadeIn the list covers every
                    // clip of the page.
                    if (cmd.Shots != null)
                    {
                        foreach (PelbeTro.Project.Design.Animation.Animation clip in cmd.Shots)
                        {
                            clip.Update(0);
                        }
                        cmd.Shots.Clear();
                        cmd.Shots = null;
                    }
                    time = MathHelper.Smoothstep(time);
                    // The view stays fixed on the page's first clip while opacity rises from 0 to
                    // 1.
                    zoomCP.SetView(cmd.centerFrom, cmd.scaleFrom, cmd.rotateFrom);
                    zoomCP.Opacity = time;
                    break;
            }
            // border is laid out by hand here because it is not shown in any window.
            // RenderTargetBitmap.Render in GetWpfData draws it with this layout.
            border.Measure(new Size(wpfBmp.PixelWidth, wpfBmp.PixelHeight));
            border.Arrange(new Rect(zoomCP.DesiredSize));
        }

        /// <summary>
        /// Turns a Pbgra32 buffer of width × height pixels to gray in place and leaves alpha
        /// untouched. data must hold at least width × height × 4 bytes.
        /// </summary>
        private unsafe void Grayscale(IntPtr data, int width, int height)
        {
            // Lookup tables of each channel value times its luma weight (0.299, 0.587, 0.114). The
            // weights sum to 1, so a pixel's total stays within 0..255.
            float[] rfactor = new float[256];
            float[] gfactor = new float[256];
            float[] bfactor = new float[256];
            int i = 0;
            for (; i < 256; ++i)
            {
                rfactor[i] = i * 0.299f;
                gfactor[i] = i * 0.587f;
                bfactor[i] = i * 0.114f;
            }
            Int32* pixels = (Int32*)(void*)data;
            
            int datasize = width * height * 4;
            for (i = 0; i < datasize; i += 4)
            {
                // Pbgra32 stores bytes as blue, green, red, alpha, so offset 2 is red and offset 0
                // is blue. Pure red (255) gives 76.245, which the byte cast truncates to 76.
                float f = rfactor[((byte*)pixels)[i + 2]];
                f += gfactor[((byte*)pixels)[i + 1]];
                f += bfactor[((byte*)pixels)[i + 0]];
                byte fb = (byte)f;

                ((byte*)pixels)[i] = fb;
                ((byte*)pixels)[i + 1] = fb;
                ((byte*)pixels)[i + 2] = fb;
            }
        }

        /// <summary>
        /// Frame callback handed to the encoder: fills data with the frame at time (in seconds).
        /// All WPF work runs through Dispatcher.Invoke, because the bitmap, the visuals and the
        /// progress controls belong to the UI thread.
        /// </summary>
        private void GetWpfData(IntPtr data, double time)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                delegate
                {
                    _timer.Start();

                    // The head command stays current until time passes StartTime + Duration. On
                    // the frame where it has expired, it is dequeued but still executed for that
                    // frame, and the next frame peeks its successor. At most one command is
                    // removed per frame.
                    AnimCommand cmd = commandQueue.Peek();
                    if (time - cmd.StartTime > cmd.Duration && commandQueue.Count > 0)
                    {
                        cmd = commandQueue.Dequeue();
                        switch (cmd.CmdType)
                        {
                            case AnimCommand.CommandType.ZoomToClip:
                                break;
                            case AnimCommand.CommandType.PlayClip:
                                break;
                            case AnimCommand.CommandType.FadeOut:
                                break;
                        }

                    }
                    ExecuteCommand(time, cmd);

                    DateTime dt = new DateTime((long)(time * 10000000));

                    wpfBmp.Render(border);
                    // Copies the whole frame into data with a stride of width × 4. A 1280×720
                    // frame gives a 5120-byte stride and 3,686,400 bytes, which data must be able
                    // to hold.
                    wpfBmp.CopyPixels(new Int32Rect(0, 0, wpfBmp.PixelWidth, wpfBmp.PixelHeight), data,
                        wpfBmp.PixelWidth * wpfBmp.PixelHeight * 4, wpfBmp.PixelWidth * 4);

                    // Applied after the copy, so only the output buffer turns gray; wpfBmp, which
                    // the preview shows, keeps its colors.
                    if (GrayscaleEffect) Grayscale(data, wpfBmp.PixelWidth, wpfBmp.PixelHeight);

                    // count here is the zero-based index of this frame; it is incremented only
                    // after the display is updated.
                    frame.Text = count + "/" + totalFrames;

                    // For example, frame 150 of 600 rounds to 25%.
                    int percent = (int)System.Math.Round(count * 100.0 / totalFrames);
                    _complete.Text = percent.ToString() + "%";

                    // The taskbar and the progress bar are updated only when the rounded percent
                    // changes, not on every frame.
                    if (_progressBar.Value != percent)
                    {
                        if (TaskbarManager.IsPlatformSupported)
                        {
                            TaskbarManager.Instance.SetProgressValue(percent, 100);
                        }
                        _progressBar.Value = percent;
                    }
                    count++;

                    _timer.Stop();

                    preview.Source = wpfBmp;
                    
                    // The event is set before Dispatcher.Invoke returns, so the WaitOne that
                    // follows finds it already signalled.
                    _event.Set();
                }));
            _event.WaitOne();
        }

        /// <summary>
        /// Static frame counter shared by all instances; each Encode resets it to 0.
        /// </summary>
        static int count = 0;

        void ProgressCb(int percent)
        {
        }

        /// <summary>
        /// Encodes the single page at index page with the same two passes as Encode(). The document
        /// soundtrack is not used, so audio comes only from that page's clips.
        /// </summary>
        void Encode(int page)
        {
            count = 0;
            anim = new VideoAnim();
            EncodingProfile profil = Profile;
            wpfBmp = new RenderTargetBitmap(
                VideoWidth,
                VideoHeight,
                96.0, 96.0, PixelFormats.Pbgra32);

            double time = 0;
            commandQueue.Clear();

            int currentAudioTrack = 0;

            List<AudioTrack> tracksList = new List<AudioTrack>();

            // The loop runs once, for page alone.
            for (int i = page; i <= page; i++)
            {
                // Expects each document element's first entity to be a ComicScene; the cast throws
                // otherwise.
                ComicScene scene = (ComicScene)ComicDocument.Current.DocElements[i].Entities[0];

                // One second for the fade-in before the page's clips and one after them (the +1
                // below). These match the FadeIn and FadeOut commands queued in the second pass.
                time += 1;

                AnimationCollection animations = scene.Animations;

                // A page with no animations gets one clip that frames the whole scene: centered,
                // full size, with the scene's rotation. It is added to scene.Animations itself, so
                // the second pass and later encodes see it as well.
                if (animations.Count == 0)
                {
                    Animation clip = new Animation(scene);
                    clip.PositionX = scene.Width * 0.5;
                    clip.PositionY = scene.Height * 0.5;
                    clip.Width = scene.Width;
                    clip.Height = scene.Height;
                    clip.Rotation = scene.Rotation;
                    animations.Add(clip);
                }

                for (int j = 0; j < animations.Count; j++)
                {
                    PelbeTro.Project.Design.Animation.Animation clip = animations[j];

                    // The first clip's TransitionDuration is not counted, because no zoom is
                    // queued before the first clip. Example with FramesPerSecond of 24: clips of
                    // 48 and 72 frames and a 12-frame transition on the second give 1 + 2 + 0.5 +
                    // 3 + 1 = 7.5 seconds.
                    if (j != 0) time +=
                        (double)animations[j].TransitionDuration / (double)PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;
                    time += (double)clip.TotalFrames / (double)PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;
                }
                time += 1;
            }

            // The total must be known before audio is placed, since sources are cut against
            // anim.Duration. That is why the timing is computed in its own pass first.
            anim.Duration = time;
            anim.Fps = VideoFps;
            anim.Width = VideoWidth;
            anim.Height = VideoHeight;
            anim.Callback = GetWpfData;
            anim.EncodingProgressCallback = ProgressCb;
            anim.New();

            // The clock restarts at 0 to give each command its StartTime.
            time = 0;

            for (int i = page; i <= page; i++)
            {
                ComicScene scene = (ComicScene)ComicDocument.Current.DocElements[i].Entities[0];

                AnimationCollection animations = scene.Animations;

                // The starting view is the rectangle of the page's first clip, built from its
                // center position and size.
                Rect bounds = scene.Animations.Count > 0 ? new Rect(
                    scene.Animations[0].PositionX - 0.5 * scene.Animations[0].Width,
                    scene.Animations[0].PositionY - 0.5 * scene.Animations[0].Height,
                    scene.Animations[0].Width,
                    scene.Animations[0].Height) : new Rect(
                    0,
                    0,
                    scene.Width,
                    scene.Height);

                // Fits the rectangle inside the frame. A 1280×720 output and an 800×600 rectangle
                // give 1.6 and 1.2, so 1.2 is used and the rectangle fills the height.
                double scaleX = VideoWidth / bounds.Width;
                double scaleY = VideoHeight / bounds.Height;
                double scaleP = System.Math.Min(scaleX, scaleY);

                Point centerP = new Point(
                    bounds.X + bounds.Width * 0.5,
                    bounds.Y + bounds.Height * 0.5);
                // The center is multiplied by the scale, so it is given at the zoomed size: center
                // (400,300) at 1.2 becomes (480,360).
                centerP.X *= scaleP;
                centerP.Y *= scaleP;

                double rotationP = scene.Animations.Count > 0 ? scene.Animations[0].Rotation : 0;

                // Each page opens with a one-second fade from black on its first clip's view.
                AnimCommand cmd = new AnimCommand();
                cmd.CmdType = AnimCommand.CommandType.FadeIn;
                cmd.StartTime = time;
                cmd.Duration = 1;
                cmd.Scene = scene;
                cmd.scaleFrom = scaleP;
                cmd.centerFrom = centerP;
                cmd.rotateFrom = rotationP;
                time += cmd.Duration;
                commandQueue.Enqueue(cmd);

                // FadeIn lists every clip of the page. Inserting at index 0 leaves the list in
                // reverse order, and ExecuteCommand resets all of them on the fade's first frame.
                for (int j = 0; j < animations.Count; ++j)
                {
                    if (cmd.Shots == null) cmd.Shots = new List<PelbeTro.Project.Design.Animation.Animation>();
                    cmd.Shots.Insert(0, animations[j]);
                }

                // Each clip gets a zoom from the previous view to its own rectangle, then a
                // PlayClip for its length. The carried view variables make the end of one zoom the
                // start of the next.
                for (int j = 0; j < animations.Count; j++)
                {
                    PelbeTro.Project.Design.Animation.Animation clip = animations[j];
                    Rect newBounds = new Rect(
                        clip.PositionX - 0.5 * clip.Width,
                        clip.PositionY - 0.5 * clip.Height,
                        clip.Width,
                        clip.Height);

                    cmd = new AnimCommand();
                    cmd.CmdType = AnimCommand.CommandType.ZoomToClip;
                    cmd.Scene = scene;
                    cmd.StartTime = time;
                    cmd.Duration = 
                        (double)animations[j].TransitionDuration / (double)PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;

                    // This zoom resets clips j to the last, in reverse order, on its first frame.
                    for (int k = j; k < animations.Count; ++k)
                    {
                        if (cmd.Shots == null) cmd.Shots = new List<PelbeTro.Project.Design.Animation.Animation>();
                        cmd.Shots.Insert(0, animations[k]);
                    }
                    cmd.scaleFrom = scaleP;
                    cmd.centerFrom = centerP;
                    cmd.rotateFrom = rotationP;

                    double scaleX2 = VideoWidth / newBounds.Width;
                    double scaleY2 = VideoHeight / newBounds.Height;
                    cmd.scaleTo = System.Math.Min(scaleX2, scaleY2);

                    cmd.centerTo = new Point(
                        newBounds.X + newBounds.Width * 0.5,
                        newBounds.Y + newBounds.Height * 0.5);
                    cmd.centerTo.X *= cmd.scaleTo;
                    cmd.centerTo.Y *= cmd.scaleTo;

                    cmd.rotateTo = clip.Rotation;

                    // For the first clip the zoom is built but not queued and takes no time, since
                    // FadeIn already shows that view. It still updates the carried view below.
                    if (j != 0)
                    {
                        commandQueue.Enqueue(cmd);
                        time += cmd.Duration;
                    }
                    bounds = newBounds;
                    scaleP = cmd.scaleTo;
                    centerP = cmd.centerTo;
                    rotationP = cmd.rotateTo;

                    cmd = new AnimCommand();
                    cmd.CmdType = AnimCommand.CommandType.PlayClip;
                    cmd.Scene = scene;
                    cmd.StartTime = time;
                    cmd.Duration = (double)clip.TotalFrames / (double)PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;
                    cmd.Clip = clip;
                    time += cmd.Duration;

                    // Audio is timed from the PlayClip start: a clip playing from 10 s with a
                    // source StartTime of 2 starts at 12 s on the video clock.
                    foreach (AudioClip source in clip.AudioClips)
                    {
                        bool added = false;
                        double startTime = cmd.StartTime + source.StartTime;
                        // Sources that start after the video ends are skipped. A source running
                        // past the end is cut there, and its fade-out is shortened by the overflow
                        // but not below 0. For example, duration 20, start 18 and length 4 give an
                        // end of 22, so the end becomes 20 and a 3-second fade-out becomes 1.
                        if (startTime > anim.Duration) continue;
                        double endTime = startTime + source.Length;
                        double fadeout = source.FadeOut;
                        if (endTime > anim.Duration)
                        {
                            double d = endTime - anim.Duration;
                            endTime = anim.Duration;
                            fadeout = System.Math.Max(0, fadeout - d);
                        }

                        // First fit: the source goes on the lowest-numbered track whose segments
                        // it does not overlap. When start ≤ end, the test reduces to end > segment
                        // start and start < segment end, so segments may touch. With 2–5 on a
                        // track, 5–8 fits there but 4–6 does not.
                        for (int j2 = 0; j2 < tracksList.Count; j2++)
                        {
                            bool hitSomething = false;
                            for (int k = 0; k < tracksList[j2].Count; k++)
                            {
                                if ((endTime > tracksList[j2][k].StartTime || startTime > tracksList[j2][k].StartTime) && (startTime < tracksList[j2][k].EndTime || endTime < tracksList[j2][k].EndTime))
                                {
                                    hitSomething = true;
                                    break;
                                }
                            }
                            if (!hitSomething)
                            {
                                // The path is resolved to a local file and uses backslash
                                // separators.
                                anim.InsertAudioSource(j2, GetLocalFileName(source.FileName).Replace('/', '\\'), startTime, endTime, source.MediaStart, source.FadeIn, fadeout);
                                tracksList[j2].Add(new AudioSegment(startTime, endTime));
                                added = true;
                                break;
                            }
                        }

                        // No existing track was free, so a new track is appended.
                        // currentAudioTrack and tracksList.Count start together and grow together,
                        // so the encoder's track index matches tracksList.
                        if (!added)
                        {
                            anim.InsertAudioTrack(currentAudioTrack);
                            anim.InsertAudioSource(currentAudioTrack, GetLocalFileName(source.FileName).Replace('/', '\\'), startTime, endTime, source.MediaStart, source.FadeIn, fadeout);
                            AudioTrack t = new AudioTrack();
                            t.Add(new AudioSegment(startTime, endTime));
                            tracksList.Add(t);
                            currentAudioTrack++;
                        }
                    }
                    
                    // The PlayClip is queued after its audio is placed, behind the zoom queued
                    // above, if any.
                    commandQueue.Enqueue(cmd);
                }

                // Each page closes with a one-second fade to black.
                cmd = new AnimCommand();
                cmd.CmdType = AnimCommand.CommandType.FadeOut;
                cmd.Scene = scene;
                cmd.StartTime = time;
                cmd.Duration = 1;
                time += cmd.Duration;

                // Reassigned for each page, so the last page sets the final value: 7.5 seconds at
                // 30 fps gives 225 frames.
                totalFrames = (int)System.Math.Round(
                    (cmd.StartTime + cmd.Duration) * VideoFps);

                commandQueue.Enqueue(cmd);
            }

            // The presenter and the root both take the output size, matching wpfBmp's pixels at 96
            // dpi.
            zoomCP.Width = VideoWidth;
            zoomCP.Height = VideoHeight;
            border.Width = VideoWidth;
            border.Height = VideoHeight;
            border.Children.Add(zoomCP);

            // The watermark grid is added after zoomCP, so it is drawn on top of every frame.
            if (PelbeTro.Project.Page.WatermarkBrush != null)
            {
                Grid watermarkGrid = new Grid();
                watermarkGrid.Background = PelbeTro.Project.Page.WatermarkBrush;
                border.Children.Add(watermarkGrid);
            }

            // The black background shows wherever zoomCP is transparent, so fades go to and from
            // black.
            border.Background = Brushes.Black;

            // Encodes on a thread-pool thread, so the UI thread stays free to serve the frame
            // callbacks.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // A failure of the encoder closes the window as cancelled and is shown to the user.
                bool result = false;
                Exception error = null;
                try
                {
                    result = anim.Encode(FileName, profil);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // The encoder is disposed on the worker thread whether Encode returned or threw.
                anim.Dispose();
                // This must be set before DialogResult closes the window below; otherwise
                // OnClosing would cancel that close.
                _encodingFinished = true;
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate()
                {
                    // Setting DialogResult closes the dialog; it is true only when Encode returned
                    // true.
                    DialogResult = result;
                    if (error != null)
                        Window1.Current.ShowMessageBox(error.Message, MessageBoxButton.OK);
                }));
                // Clears the taskbar progress once the worker is done.
                if (TaskbarManager.IsPlatformSupported)
                {
                    TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
                }
            });
        }

        /// <summary>
        /// Maps a project file name to a path on disk. GetFileSystems returns the candidate file
        /// systems and the local name, and the first file system that finds the name supplies its
        /// folder through Uri.LocalPath. If none finds it, the local name is returned unchanged.
        /// </summary>
        private string GetLocalFileName(string filename)
        {
            string fileLocal;
            FileSystem[] fsys = FileManager.Current.GetFileSystems(filename, out fileLocal);
            foreach (FileSystem fs in fsys)
            {
                if (fs.Find(fileLocal))
                {
                    fileLocal = System.IO.Path.Combine(fs.Uri.LocalPath, fileLocal);
                    break;
                }
            }
            return fileLocal;
        }

        /// <summary>
        /// Encodes every page of the document in order on one clock, placing the document
        /// soundtrack on the audio tracks before the clips' own audio.
        /// </summary>
        void Encode()
        {
            count = 0;
            anim = new VideoAnim();
            EncodingProfile profil = Profile;
            wpfBmp = new RenderTargetBitmap(
                VideoWidth,
                VideoHeight,
                96.0, 96.0, PixelFormats.Pbgra32);

            double time = 0;
            commandQueue.Clear();

            int currentAudioTrack = 0;

            //time of content
            for (int i = 0; i < ComicDocument.Current.DocElements.Count; i++)
            {
                ComicScene scene = (ComicScene)ComicDocument.Current.DocElements[i].Entities[0];

                // Page times add up: pages of 7.5 s and 4 s make an 11.5 s video.
                time += 1;

                AnimationCollection animations = scene.Animations;

                // Pages with no animations get the same full-scene default clip as in Encode(int).
                if (animations.Count == 0)
                {
                    Animation clip = new Animation(scene);
                    clip.PositionX = scene.Width * 0.5;
                    clip.PositionY = scene.Height * 0.5;
                    clip.Width = scene.Width;
                    clip.Height = scene.Height;
                    clip.Rotation = scene.Rotation;
                    animations.Add(clip);
                }

                for (int j = 0; j < animations.Count; j++)
                {
                    PelbeTro.Project.Design.Animation.Animation clip = animations[j];

                    if (j != 0) time +=
                        (double)animations[j].TransitionDuration / (double)PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;
                    time += (double)clip.TotalFrames / (double)PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;
                }
                time += 1;
            }

            // anim.Duration is fixed here, before any soundtrack or clip audio is cut against it.
            anim.Duration = time;
            anim.Fps = VideoFps;
            anim.Width = VideoWidth;
            anim.Height = VideoHeight;
            anim.Callback = GetWpfData;
            anim.EncodingProgressCallback = ProgressCb;
            anim.New();

            time = 0;

            List<AudioTrack> tracksList = new List<AudioTrack>();

            // timeSoundtrack stays 0, so each soundtrack entry starts at its own StartTime on the
            // video clock.
            double timeSoundtrack = 0;

            // The soundtrack is placed first, so its entries fill tracks from 0 upward and the
            // clips' audio is fitted around them.
            foreach (AudioClip source in ComicDocument.Current.Soundtrack)
            {
                bool added = false;
                double startTime = timeSoundtrack + source.StartTime;
                if (startTime > anim.Duration) continue;
                double endTime = startTime + source.Length;
                double fadeout = source.FadeOut;
                if (endTime > anim.Duration)
                {
                    double d = endTime - anim.Duration;
                    endTime = anim.Duration;
                    fadeout = System.Math.Max(0, fadeout - d);
                }
                // The same first-fit track search as for clip audio below.
                for (int j = 0; j < tracksList.Count; j++)
                {
                    bool hitSomething = false;
                    for (int k = 0; k < tracksList[j].Count; k++)
                    {
                        if ((endTime > tracksList[j][k].StartTime || startTime > tracksList[j][k].StartTime) &&
                            (startTime < tracksList[j][k].EndTime || endTime < tracksList[j][k].EndTime))
                        {
                            hitSomething = true;
                            break;
                        }
                    }
                    if (!hitSomething)
                    {
                        anim.InsertAudioSource(j, GetLocalFileName(source.FileName).Replace('/', '\\'), startTime, endTime, source.MediaStart, source.FadeIn, fadeout);
                        tracksList[j].Add(new AudioSegment(startTime, endTime));
                        added = true;
                        break;
                    }
                }

                if (!added)
                {
                    // InsertAudioTrack receives the new track's index, which is also its position
                    // in tracksList.
                    anim.InsertAudioTrack(currentAudioTrack);
                    anim.InsertAudioSource(currentAudioTrack, GetLocalFileName(source.FileName).Replace('/', '\\'), startTime, endTime, source.MediaStart, source.FadeIn, fadeout);
                    AudioTrack t = new AudioTrack();
                    t.Add(new AudioSegment(startTime, endTime));
                    tracksList.Add(t);
                    currentAudioTrack++;
                }
            }

            // Second pass: pages follow each other on one clock, so each page's FadeIn starts
            // where the previous page's FadeOut ended.
            for (int i = 0; i < ComicDocument.Current.DocElements.Count; i++)
            {
                ComicScene scene = (ComicScene)ComicDocument.Current.DocElements[i].Entities[0];

                AnimationCollection animations = scene.Animations;

                // Starting view from the page's first clip, as in Encode(int).
                Rect bounds = scene.Animations.Count > 0 ? new Rect(
                    scene.Animations[0].PositionX - 0.5 * scene.Animations[0].Width,
                    scene.Animations[0].PositionY - 0.5 * scene.Animations[0].Height,
                    scene.Animations[0].Width,
                    scene.Animations[0].Height) : new Rect(
                    0,
                    0,
                    scene.Width,
                    scene.Height);

                double scaleX = VideoWidth / bounds.Width;
                double scaleY = VideoHeight / bounds.Height;
                double scaleP = System.Math.Min(scaleX, scaleY);

                Point centerP = new Point(
                    bounds.X + bounds.Width * 0.5,
                    bounds.Y + bounds.Height * 0.5);
                centerP.X *= scaleP;
                centerP.Y *= scaleP;

                double rotationP = scene.Animations.Count > 0 ? scene.Animations[0].Rotation : 0;

                // One-second fade from black on the first clip's view, with StartTime at the end
                // of the previous page.
                AnimCommand cmd = new AnimCommand();
                cmd.CmdType = AnimCommand.CommandType.FadeIn;
                cmd.StartTime = time;
                cmd.Duration = 1;
                cmd.Scene = scene;
                cmd.scaleFrom = scaleP;
                cmd.centerFrom = centerP;
                cmd.rotateFrom = rotationP;
                time += cmd.Duration;
                commandQueue.Enqueue(cmd);

                for (int j = 0; j < animations.Count; ++j)
                {
                    if (cmd.Shots == null) cmd.Shots = new List<PelbeTro.Project.Design.Animation.Animation>();
                    cmd.Shots.Insert(0, animations[j]);
                }

                // Zooms and clip plays alternate here, with the carried view linking each zoom to
                // the next.
                for (int j = 0; j < animations.Count; j++)
                {
                    PelbeTro.Project.Design.Animation.Animation clip = animations[j];
                    Rect newBounds = new Rect(
                        clip.PositionX - 0.5 * clip.Width, 
                        clip.PositionY - 0.5 * clip.Height,
                        clip.Width,
                        clip.Height);

                    cmd = new AnimCommand();
                    cmd.CmdType = AnimCommand.CommandType.ZoomToClip;
                    cmd.Scene = scene;
                    cmd.StartTime = time;
                    cmd.Duration = 
                        (double)animations[j].TransitionDuration / (double)PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;

                    for (int k = j; k < animations.Count; ++k)
                    {
                        if (cmd.Shots == null) cmd.Shots = new List<PelbeTro.Project.Design.Animation.Animation>();
                        cmd.Shots.Insert(0, animations[k]);
                    }
                    cmd.scaleFrom = scaleP;
                    cmd.centerFrom = centerP;
                    cmd.rotateFrom = rotationP;
                    
                    double scaleX2 = VideoWidth / newBounds.Width;
                    double scaleY2 = VideoHeight / newBounds.Height;
                    cmd.scaleTo = System.Math.Min(scaleX2, scaleY2);
                    
                    cmd.centerTo = new Point(
                        newBounds.X + newBounds.Width * 0.5,
                        newBounds.Y + newBounds.Height * 0.5);
                    cmd.centerTo.X *= cmd.scaleTo;
                    cmd.centerTo.Y *= cmd.scaleTo;
                    
                    cmd.rotateTo = clip.Rotation;

                    // As in Encode(int), the first clip's zoom only moves the carried view and is
                    // never queued.
                    if (j != 0)
                    {
                        commandQueue.Enqueue(cmd);
                        time += cmd.Duration;
                    }
                    bounds = newBounds;
                    scaleP = cmd.scaleTo;
                    centerP = cmd.centerTo;
                    rotationP = cmd.rotateTo;

                    cmd = new AnimCommand();
                    cmd.CmdType = AnimCommand.CommandType.PlayClip;
                    cmd.Scene = scene;
                    cmd.StartTime = time;
                    cmd.Duration = (double)clip.TotalFrames / (double)PelbeTro.Project.Design.Animation.Animation.FramesPerSecond;
                    cmd.Clip = clip;
                    time += cmd.Duration;

                    // Clip audio shares tracksList with the soundtrack, so it is placed on a track
                    // only where neither soundtrack nor earlier clip audio overlaps it.
                    foreach (AudioClip source in clip.AudioClips)
                    {
                        bool added = false;
                        double startTime = cmd.StartTime + source.StartTime;
                        if (startTime > anim.Duration) continue;
                        double endTime = startTime + source.Length;
                        double fadeout = source.FadeOut;
                        if (endTime > anim.Duration)
                        {
                            double d = endTime - anim.Duration;
                            endTime = anim.Duration;
                            fadeout = System.Math.Max(0, fadeout - d);
                        }
                        for (int j2 = 0; j2 < tracksList.Count; j2++)
                        {
                            bool hitSomething = false;
                            for (int k = 0; k < tracksList[j2].Count; k++)
                            {
                                if ((endTime > tracksList[j2][k].StartTime || startTime > tracksList[j2][k].StartTime) &&
                                    (startTime < tracksList[j2][k].EndTime || endTime < tracksList[j2][k].EndTime))
                                {
                                    hitSomething = true;
                                    break;
                                }
                            }
                            if (!hitSomething)
                            {
                                anim.InsertAudioSource(j2, GetLocalFileName(source.FileName).Replace('/', '\\'), startTime, endTime, source.MediaStart, source.FadeIn, fadeout);
                                tracksList[j2].Add(new AudioSegment(startTime, endTime));
                                added = true;
                                break;
                            }
                        }

                        if (!added)
                        {
                            anim.InsertAudioTrack(currentAudioTrack);
                            anim.InsertAudioSource(currentAudioTrack, GetLocalFileName(source.FileName).Replace('/', '\\'), startTime, endTime, source.MediaStart, source.FadeIn, fadeout);
                            AudioTrack t = new AudioTrack();
                            t.Add(new AudioSegment(startTime, endTime));
                            tracksList.Add(t);
                            currentAudioTrack++;
                        }
                    }

                    commandQueue.Enqueue(cmd);
                }

                cmd = new AnimCommand();
                cmd.CmdType = AnimCommand.CommandType.FadeOut;
                cmd.Scene = scene;
                cmd.StartTime = time;
                cmd.Duration = 1;
                time += cmd.Duration;

                // The last page's FadeOut end sets the frame total for the whole document.
                totalFrames = (int)System.Math.Round(
                    (cmd.StartTime + cmd.Duration) * VideoFps);

                commandQueue.Enqueue(cmd);
            }
            
            // Output-sized layout and black background, the same as for a single page.
            zoomCP.Width = VideoWidth;
            zoomCP.Height = VideoHeight;
            border.Width = VideoWidth;
            border.Height = VideoHeight;
            border.Children.Add(zoomCP);

            if (PelbeTro.Project.Page.WatermarkBrush != null)
            {
                Grid watermarkGrid = new Grid();
                watermarkGrid.Background = PelbeTro.Project.Page.WatermarkBrush;
                border.Children.Add(watermarkGrid);
            }

            border.Background = Brushes.Black;

            // The same worker as in Encode(int): encode, dispose, mark finished, then close
            // through DialogResult and report any exception.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool result = false;
                Exception error = null;
                try
                {
                    result = anim.Encode(FileName, profil);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                anim.Dispose();
                // Set before the UI-thread close, so OnClosing lets that close through.
                _encodingFinished = true;
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate()
                {
                    DialogResult = result;
                    if (error != null)
                        Window1.Current.ShowMessageBox(error.Message, MessageBoxButton.OK);
                }));
                if (TaskbarManager.IsPlatformSupported)
                {
                    TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
                }
            });
        }

        static void EncodingCompleted(IAsyncResult result)
        {
            
        }

        /// <summary>
        /// Asks the encoder to stop. The window closes when the worker finishes and sets
        /// DialogResult.
        /// </summary>
        private void abort_Click(object sender, RoutedEventArgs e)
        {
            anim.CancelEncoding();
        }

        /// <summary>
        /// Written by the worker thread and read by OnClosing on the UI thread.
        /// </summary>
        bool _encodingFinished = false;

        /// <summary>
        /// While encoding is still running, a close is refused and turned into a cancellation
        /// request. Once the worker sets _encodingFinished, the close from DialogResult goes
        /// through.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_encodingFinished)
            {
                e.Cancel = true;
                anim.CancelEncoding();
            }
            base.OnClosing(e);
        }
    }
}

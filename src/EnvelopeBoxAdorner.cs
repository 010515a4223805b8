/*
 * Draws the envelope of the adorned EnvelopeBox (its sampled curve, keyframes and tangent handles)
 * and turns mouse gestures into edits of that envelope or of the box's visible time and value
 * range. A button-down handler picks a Task and stores it in CurrentTask. OnMouseMove applies the
 * motion according to that task, and the matching button-up sets it back to None. Setting the task
 * captures or releases the mouse and redraws. Pixels and time/value pairs are converted by
 * TimeValueToXY and XYToTimeValue, which leave the bottom 25 pixels out of the plot. SelectedKeys
 * is shared by hit testing, dragging and drawing: tangent handles are drawn and hit only for
 * selected keys, and a right-drag rectangle replaces the selection.
 */
using PelbeTro.Controls;
using PelbeTro.Math;
using PelbeTro.Utilities.Extensions;
using PelbeTro.Utilities.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeTro.Comic
{
	public class EnvelopeBoxAdorner : Adorner
	{
		/// <summary>
		/// The gesture in progress. While it is anything other than None, the adorner holds the
		/// mouse capture, so moves and button releases arrive even when the cursor leaves the
		/// adorner.
		/// </summary>
		public enum Task
		{
			None,
			Select,
			SelectRect,
			MoveBezierHandle,
			MoveHermiteHandle,
			MoveViewbox,
			MoveViewboxMiddle,
			MoveTime,
			MoveValue
		}
		/// <summary>
		/// Pixel anchor of the gesture. Move handlers overwrite it on every move so each delta is
		/// measured from the previous move. During a rectangle selection it stays fixed while
		/// _endPoint follows the cursor.
		/// </summary>
		Point _startPoint;
		Point _endPoint;

		/// <summary>
		/// Kept equal to "SelectedKeys is not empty" by the collection-change handler, so bindings
		/// can react to the selection.
		/// </summary>
		public static readonly DependencyProperty HasSelectedItemsProperty =
			DependencyProperty.Register( "HasSelectedItems", typeof( bool ), typeof( EnvelopeBoxAdorner ),
			new UIPropertyMetadata( false ) );

		public bool HasSelectedItems
		{
			get { return (bool)GetValue( HasSelectedItemsProperty ); }
			set { SetValue( HasSelectedItemsProperty, value ); }
		}

		/// <summary>
		/// Membership is what matters here: drawing and hit testing only call Contains, and a
		/// rectangle selection clears the collection and refills it.
		/// </summary>
		ObservableCollection<KeyFrame> _keys = new ObservableCollection<KeyFrame>();
		public ObservableCollection<KeyFrame> SelectedKeys
		{
			get { return _keys; }
		}

		Task _currentTask = Task.None;
		/// <summary>
		/// Changing the task always triggers a redraw, so handles and the selection rectangle
		/// appear or disappear at once.
		/// </summary>
		Task CurrentTask
		{
			get { return _currentTask; }
			set
			{
				_currentTask = value;
				InvalidateVisual();

				if(_currentTask != Task.None)
					CaptureMouse();
				else
					ReleaseMouseCapture();
			}
		}

		/// <summary>
		/// Index into envelope.Keyframes of the key whose handle is being dragged. For a Bezier
		/// drag, _handle 1 is the key's outgoing handle and 0 its incoming one. For a Hermite drag,
		/// 1 marks the handle drawn before the key in time and 0 the one drawn after it.
		/// </summary>
		int _key;
		int _handle;

		public EnvelopeBoxAdorner( UIElement adornedElement )
			: base( adornedElement )
		{
			_keys.CollectionChanged += new NotifyCollectionChangedEventHandler( _keys_CollectionChanged );
		}

		void _keys_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
		{
			HasSelectedItems = _keys.Count != 0;
		}
		/// <summary>
		/// Time maps linearly across the full width; value maps over the height minus 25 pixels,
		/// growing upward. With times 0..10, width 200, values 0..1 and ActualHeight 125 (h = 100),
		/// the point (5, 0.25) gives x = 100 and y = 100 - 25 = 75.
		/// </summary>
		Point TimeValueToXY( Point point )
		{
			EnvelopeBox env = AdornedElement as EnvelopeBox;
			double h = ActualHeight - 25;
			return new Point(
				(point.X - env.MinTime) / (env.MaxTime - env.MinTime) * ActualWidth,
				h - (point.Y - env.MinValue) / (env.MaxValue - env.MinValue) * h );
		}
		/// <summary>
		/// Exact inverse of TimeValueToXY: with the same numbers, pixel (100, 75) gives back time 5
		/// and value 0.25.
		/// </summary>
		Point XYToTimeValue( Point point )
		{
			EnvelopeBox env = AdornedElement as EnvelopeBox;
			double h = ActualHeight - 25;
			return new Point(
				point.X / ActualWidth * (env.MaxTime - env.MinTime) + env.MinTime,
				(h - point.Y) / h * (env.MaxValue - env.MinValue) + env.MinValue );
		}

		/// <summary>
		/// Starts a gesture only when idle. For each adjacent pair of keys it tests the handles of
		/// selected keys, counting a hit when the click is within 4 pixels.
		/// </summary>
		protected override void OnMouseLeftButtonDown( MouseButtonEventArgs e )
		{
			Point pos = e.GetPosition( this );
			if(CurrentTask == Task.None)
			{

				//	check whether some handle hit
				EnvelopeBox env = AdornedElement as EnvelopeBox;
				Envelope envelope = env.env;
				for(int s = 1; s < envelope.Keyframes.Count; s++)
				{
					KeyFrame s1 = envelope.Keyframes[s - 1];
					KeyFrame s2 = envelope.Keyframes[s];

					bool sel1 = SelectedKeys.Contains( s1 );
					bool sel2 = SelectedKeys.Contains( s2 );

					Point pt;
					// An outgoing Bezier handle sits at the key plus its stored outgoing offset in
					// time/value units.
					if(sel1 && s1.IncomingCurve == IncomingCurves.Bezier)
					{
						pt = TimeValueToXY( new Point( s1.Time + s1.OutgoingTime, s1.Value + s1.OutgoingValue ) );
						if(pos.Distance( pt ) < 4)
						{
							_key = s - 1;
							_handle = 1;
							CurrentTask = Task.MoveBezierHandle;
							e.Handled = true;
							break;
						}
					}
					switch(s2.IncomingCurve)
					{
						case IncomingCurves.Hermite:
							
							if(sel2)
							{
								// A Hermite handle is placed by pointing from the key toward a
								// time 30 units earlier and t lower, then scaling that direction
								// to 50 pixels on screen, so it sits at the same distance at any
								// zoom. For example, a pixel vector of (-60, 80) has length 100,
								// normalizes to (-0.6, 0.8) and ends up as (-30, 40).
								double t = envelope.Incoming( s - 1, s );
								pt = TimeValueToXY( new Point( s2.Time - 30, s2.Value - t ) );
								Point pt3 = TimeValueToXY( new Point( s2.Time, s2.Value ) );
								Vector v = pt - pt3; v.Normalize(); v *= 50d;
								pt = pt3 + v;
								if(pos.Distance( pt ) < 4)
								{
									CurrentTask = Task.MoveHermiteHandle;
									_startPoint = e.GetPosition( this );
									_key = s;
									_handle = 1;
									e.Handled = true;
									break;
								}
							}

							// The outgoing Hermite-style handle of s1 is only offered when s1 does
							// not have a Bezier handle of its own, which the first test above
							// already covered.
							if(sel1 && s1.IncomingCurve != IncomingCurves.Bezier)
							{
								double t = envelope.Outgoing( s - 1, s );
								pt = TimeValueToXY( new Point( s1.Time + 30, s1.Value + t ) );
								Point pt3 = TimeValueToXY( new Point( s1.Time, s1.Value ) );
								Vector v = pt - pt3; v.Normalize(); v *= 50d;
								pt = pt3 + v;
								if(pos.Distance( pt ) < 4)
								{
									_key = s - 1;
									_handle = 0;
									_startPoint = e.GetPosition( this );
									CurrentTask = Task.MoveHermiteHandle;
									e.Handled = true;
								}
								else
								{
								}
								break;
							}

							break;
						case IncomingCurves.Bezier:
							if(sel2)
							{
								// The incoming Bezier handle of s2 is its stored incoming offset
								// added to the key.
								pt = TimeValueToXY( new Point( s2.Time + s2.IncomingTime, s2.Value + s2.IncomingValue ) );
								if(pos.Distance( pt ) < 4)
								{
									CurrentTask = Task.MoveBezierHandle;
									_key = s;
									_handle = 0;
									e.Handled = true;
								}
								else
								{
								}
								break;
							}
							else
							{
							}
							break;
					}
				}

				//	didnt hit any handle
				if(CurrentTask == Task.None)
				{
					// No handle was hit. Left Alt pans the view, Left Ctrl shifts the times of the
					// selected keys, and any other click shifts their values; Alt is checked
					// first.
					_startPoint = e.GetPosition( this );
					e.Handled = true;
					if(Keyboard.IsKeyDown( Key.LeftAlt ))
					{
						CurrentTask = Task.MoveViewbox;
					}
					else if(Keyboard.IsKeyDown( Key.LeftCtrl ))
					{
						CurrentTask = Task.MoveTime;
					}
					else
					{
						CurrentTask = Task.MoveValue;
					}
				}
			}
			else base.OnMouseLeftButtonDown( e );
		}

		/// <summary>
		/// The middle button pans regardless of modifier keys and only starts when no other gesture
		/// is running.
		/// </summary>
		protected override void OnMouseDown( MouseButtonEventArgs e )
		{
			if(e.MiddleButton == MouseButtonState.Pressed)
			{
				if(CurrentTask == Task.None)
				{
					CurrentTask = Task.MoveViewboxMiddle;
					_startPoint = e.GetPosition( this );
					e.Handled = true;
				}
			}
			else base.OnMouseDown( e );
		}

		/// <summary>
		/// Only a middle-button pan is ended here. Other releases are left to the button-specific
		/// handlers.
		/// </summary>
		protected override void OnMouseUp( MouseButtonEventArgs e )
		{
			if(e.MiddleButton == MouseButtonState.Released)
			{
				if(CurrentTask == Task.MoveViewboxMiddle)
				{
					CurrentTask = Task.None;
					e.Handled = true;
				}
			}
			else base.OnMouseUp( e );
		}

		protected override void OnMouseMove( MouseEventArgs e )
		{
			if(CurrentTask == Task.SelectRect)
			{
				_endPoint = e.GetPosition( this );
				InvalidateVisual();
			}
			else if(CurrentTask == Task.MoveViewbox || CurrentTask == Task.MoveViewboxMiddle)
			{
				// Because the pixel-to-time/value mapping is affine, mapping the origin and the
				// delta and subtracting them turns the pixel delta into a time/value delta. It is
				// taken as p1 - p2 so the content follows the cursor. With width 200 over 10 time
				// units, dragging 20 px right gives dt = -1, shifting both time bounds down by 1.
				Point pt = e.GetPosition( this );
				Vector v = pt - _startPoint;
				_startPoint = pt;

				EnvelopeBox env = AdornedElement as EnvelopeBox;

				Point p1 = new Point( 0, 0 );
				Point p2 = new Point( v.X, v.Y );
				p1 = XYToTimeValue( p1 );
				p2 = XYToTimeValue( p2 );

				double dt = p1.X - p2.X;
				double dv = p1.Y - p2.Y;

				env.MaxTime += dt;
				env.MinTime += dt;
				env.MaxValue += dv;
				env.MinValue += dv;

				InvalidateVisual();
			}
			else if(CurrentTask == Task.MoveHermiteHandle)
			{
				Point pt = e.GetPosition( this );
				Vector v = pt - _startPoint;
				_startPoint = pt;

				EnvelopeBox env = AdornedElement as EnvelopeBox;
				Envelope envelope = env.env;

				Point p1 = new Point( 0, 0 );
				Point p2 = new Point( v.X, v.Y );
				p1 = XYToTimeValue( p1 );
				p2 = XYToTimeValue( p2 );

				// Only the vertical motion changes the key. Both tangents get the same change, so
				// the incoming and outgoing slopes stay tied.
				double dt = p2.X - p1.X;
				double dv = p2.Y - p1.Y;

				// The handle with _handle 1 is drawn earlier in time than the key, so the same
				// vertical drag is applied to the tangents with the opposite sign.
				if(_handle == 1)
				{
					envelope.Keyframes[_key].OutgoingTangent -= dv;
					envelope.Keyframes[_key].IncomingTangent -= dv;
				}
				else
				{
					envelope.Keyframes[_key].IncomingTangent += dv;
					envelope.Keyframes[_key].OutgoingTangent += dv;
				}

				InvalidateVisual();
			}
			else if(CurrentTask == Task.MoveValue)
			{
				// Shifts the value of every selected key by the value delta of this move only.
				// _startPoint was just reset, so the moves add up without double counting.
				Point pt = e.GetPosition( this );
				Vector v = pt - _startPoint;
				_startPoint = pt;

				EnvelopeBox env = AdornedElement as EnvelopeBox;

				Point p1 = new Point( 0, 0 );
				Point p2 = new Point( v.X, v.Y );
				p1 = XYToTimeValue( p1 );
				p2 = XYToTimeValue( p2 );

				double dv = p2.Y - p1.Y;

				foreach(KeyFrame kf in SelectedKeys)
				{
					kf.Value += dv;
				}

				InvalidateVisual();
			}
			else if(CurrentTask == Task.MoveTime)
			{
				// Shifts the time of every selected key by this move's time delta. Keyframes are
				// not reordered here.
				Point pt = e.GetPosition( this );
				Vector v = pt - _startPoint;
				_startPoint = pt;

				EnvelopeBox env = AdornedElement as EnvelopeBox;
				Point p1 = new Point( 0, 0 );
				Point p2 = new Point( v.X, v.Y );
				p1 = XYToTimeValue( p1 );
				p2 = XYToTimeValue( p2 );

				double dt = p2.X - p1.X;

				foreach(KeyFrame kf in SelectedKeys)
				{
					kf.Time += dt;
				}
				InvalidateVisual();
			}
			else if(CurrentTask == Task.MoveBezierHandle)
			{
				// Unlike the other drags, this uses the absolute cursor position relative to the
				// key rather than a delta, so the handle end follows the cursor exactly.
				Point pos = e.GetPosition( this );
				EnvelopeBox env = AdornedElement as EnvelopeBox;
				Envelope envelope = env.env;

				Point pp = XYToTimeValue( pos );
				Vector h = pp - new Point( envelope.Keyframes[_key].Time, envelope.Keyframes[_key].Value );

				// The time offset is clamped: the outgoing handle cannot go before its key and the
				// incoming handle cannot go after it. A key at time 4 with the cursor at time 3
				// gives h.X = -1, which is clamped to 0 for an outgoing handle.
				if(_handle == 1)
				{
					h.X = System.Math.Max( h.X, 0d );
					envelope.Keyframes[_key].OutgoingTime = h.X;
					envelope.Keyframes[_key].OutgoingValue = h.Y;
				}
				else
				{
					h.X = System.Math.Min( h.X, 0d );
					envelope.Keyframes[_key].IncomingTime = h.X;
					envelope.Keyframes[_key].IncomingValue = h.Y;
				}
				InvalidateVisual();
			}
			else base.OnMouseMove( e );
		}

		/// <summary>
		/// Ends every left-button gesture. A middle-button pan is not in this list, so releasing
		/// the left button does not stop it; rectangle selection ends on the right button.
		/// </summary>
		protected override void OnMouseLeftButtonUp( MouseButtonEventArgs e )
		{
			if(CurrentTask == Task.MoveBezierHandle ||
				CurrentTask == Task.MoveHermiteHandle ||
				CurrentTask == Task.MoveViewbox ||
				CurrentTask == Task.MoveTime ||
				CurrentTask == Task.MoveValue )
			{
				CurrentTask = Task.None;
				e.Handled = true;
			}
			else base.OnMouseLeftButtonUp( e );
		}

		/// <summary>
		/// Starts a rectangle selection of zero size at the cursor.
		/// </summary>
		protected override void OnMouseRightButtonDown( MouseButtonEventArgs e )
		{
			if(CurrentTask == Task.None)
			{
				CurrentTask = Task.SelectRect;
				_startPoint = _endPoint = e.GetPosition( this );
				e.Handled = true;
			}
			else base.OnMouseRightButtonDown( e );
		}

		protected override void OnMouseRightButtonUp( MouseButtonEventArgs e )
		{
			if(CurrentTask == Task.SelectRect)
			{
				// do select
				SelectedKeys.Clear();
				// Rect built from two points normalizes itself, so dragging in any direction
				// works. Because y grows downward, the rectangle's bottom edge gives the lower
				// value bound v1 and its top edge the upper bound v2; the mapping matches
				// XYToTimeValue.
				EnvelopeBox env = AdornedElement as EnvelopeBox;
				Rect s = new Rect( _startPoint, _endPoint );

				double t1 = s.X / ActualWidth * (env.MaxTime - env.MinTime) + env.MinTime;
				double t2 = s.Right / ActualWidth * (env.MaxTime - env.MinTime) + env.MinTime;

				double h = ActualHeight - 25;

				double v1 = (h - s.Bottom) / h * (env.MaxValue - env.MinValue) + env.MinValue;
				double v2 = (h - s.Y) / h * (env.MaxValue - env.MinValue) + env.MinValue;

				// Bounds are inclusive, so a key lying exactly on an edge is selected. Clearing
				// and adding raise CollectionChanged, which keeps HasSelectedItems current.
				foreach(KeyFrame kf in env.env.Keyframes)
				{
					if(kf.Time >= t1 && kf.Time <= t2 && kf.Value >= v1 && kf.Value <= v2)
					{
						SelectedKeys.Add( kf );
					}
				}

				CurrentTask = Task.None;
				e.Handled = true;
			}
			else base.OnMouseRightButtonUp( e );
		}

		/// <summary>
		/// A capture lost before the button is released (another window taking the focus) ends the
		/// task, as the button-up would have.
		/// </summary>
		protected override void OnLostMouseCapture( MouseEventArgs e )
		{
			base.OnLostMouseCapture( e );
			CurrentTask = Task.None;
		}

		protected override void OnRender( DrawingContext drawingContext )
		{
			//	avoid drawing before onloaded, or with no room above the bottom 25 pixels
			if(ActualWidth == 0 || ActualHeight < 25)
				return;

			//	capture mouse
			drawingContext.DrawRectangle( Brushes.Transparent, null, new Rect( RenderSize ) );

			EnvelopeBox env = AdornedElement as EnvelopeBox;
			Envelope e = env.env;
			Pen pen = new Pen( Brushes.Black, 1 );
			Pen pen2 = new Pen( new SolidColorBrush( Color.FromArgb( 64, 0, 0, 0 ) ), 1 );
			// The plot area excludes the bottom 25-pixel strip, matching both coordinate mappings.
			Rect outer = new Rect( 0, 0, ActualWidth, ActualHeight - 25 );
			Rect inset = outer;
			inset.Inflate( -25, -25 );

			int[] scales = new int[] { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000 };

			
			//	draw lines
			drawingContext.DrawLine( pen, new Point( 0, outer.Bottom ), new Point( ActualWidth, outer.Bottom ) );

			//	draw curve
			double stepVal = inset.Width / (env.MaxValue - env.MinValue);
			double count = 100d / stepVal;

			StreamGeometry sg = new StreamGeometry();
			StreamGeometryContext sgc = sg.Open();
			sgc.BeginFigure( new Point(0,0),false,false);
			Rect inner = outer;
			// Holds time as X/Width and value as Y/Height, so the sampling loop reproduces
			// TimeValueToXY inline.
			Rect range = new Rect( env.MinTime, env.MinValue, env.MaxTime - env.MinTime, env.MaxValue - env.MinValue );
			// The curve is sampled every 2 px across the full width, e.g. 100 samples for 200 px,
			// and joined with straight segments; the segment from the figure's start at the
			// top-left corner to the first sample is not stroked.
			for(double x = 0; x < inner.Width; x += 2)
			{
				double t = x / inner.Width * range.Width + range.X;
				double v = e.Evaluate( t );
				double y = (v - range.Y) / range.Height;
				y = inner.Bottom - y * inner.Height;
				sgc.LineTo( new Point( x, y ),x > 0,true );
			}
			sgc.Close();
			// The stroke color comes from the title suffix: .X or .R red, .Y or .G green, .Z or .B
			// blue, anything else orange.
			Pen curvepen = new Pen( e.Title.EndsWith( ".X" ) || e.Title.EndsWith( ".R" ) ? Brushes.Red :
				e.Title.EndsWith( ".Y" ) || e.Title.EndsWith( ".G" ) ? Brushes.Green :
				e.Title.EndsWith( ".Z" ) || e.Title.EndsWith( ".B" ) ? Brushes.Blue : Brushes.Orange, 2 );
			drawingContext.DrawGeometry( null, curvepen, sg );

			//	draw keyframes...
			Pen selectedPen = new Pen( new SolidColorBrush( Color.FromRgb( 255, 165, 0 ) ), 1 );
			for(int s = 0; s < e.Keyframes.Count; s++)
			{
				KeyFrame k = e.Keyframes[s];
				Point pt = TimeValueToXY( new Point( k.Time, k.Value ) );

				// Selected keys get an orange outline, all others black.
				drawingContext.DrawRectangle( Brushes.White, _keys.Contains( e.Keyframes[s] ) ? selectedPen : pen, RectHelper.FromCenterRadius( pt, 3 ) );
			}

			//	draw tangents
			for(int s = 1; s < e.Keyframes.Count; s++)
			{
				KeyFrame s1 = e.Keyframes[s - 1];
				KeyFrame s2 = e.Keyframes[s];

				bool sel1 = SelectedKeys.Contains( s1 );
				bool sel2 = SelectedKeys.Contains( s2 );

				Point pt, pt2;

				if(s1.IncomingCurve == IncomingCurves.Bezier && sel1)
				{
					pt = TimeValueToXY( new Point( s1.Time + s1.OutgoingTime, s1.Value + s1.OutgoingValue ) );
					pt2 = TimeValueToXY( new Point( s1.Time, s1.Value ) );
					drawingContext.DrawLine( new Pen( Brushes.Orange, 2 ), pt2, pt );
					drawingContext.DrawEllipse( Brushes.Orange, null, pt, 3, 3 );
				}
				switch(s2.IncomingCurve)
				{
					case IncomingCurves.Smooth:
					case IncomingCurves.Linear:
					case IncomingCurves.Hermite:
						if(sel2)
						{
							double t = e.Incoming( s - 1, s );
							pt = TimeValueToXY( new Point( s2.Time - 30, s2.Value - t ) );
							pt2 = TimeValueToXY( new Point( s2.Time, s2.Value ) );
							Vector v = pt - pt2; v.Normalize(); v *= 50d;
							drawingContext.DrawLine( new Pen( Brushes.Yellow, 2 ), pt2, pt2 + v );
							if(s2.IncomingCurve == IncomingCurves.Hermite)
							{
								drawingContext.DrawEllipse( Brushes.Yellow, null, pt2 + v, 3, 3 );
							}
						}

						if(sel1 && s1.IncomingCurve != IncomingCurves.Bezier)
						{
							double t = e.Outgoing( s - 1, s );
							pt = TimeValueToXY( new Point( s1.Time + 30, s1.Value + t ) );
							pt2 = TimeValueToXY( new Point( s1.Time, s1.Value ) );
							Vector v = pt - pt2; v.Normalize(); v *= 50d;
							drawingContext.DrawLine( new Pen( Brushes.Yellow, 2 ), pt2, pt2 + v );
							// The dot on s1's outgoing side depends on s2's incoming curve, just
							// as the hit test only offers that handle inside the Hermite case.
							if(s2.IncomingCurve == IncomingCurves.Hermite)
							{
								drawingContext.DrawEllipse( Brushes.Yellow, null, pt2 + v, 3, 3 );
							}
						}
						break;
					case IncomingCurves.Bezier:
						if(sel2)
						{
							pt = TimeValueToXY( new Point( s2.Time + s2.IncomingTime, s2.Value + s2.IncomingValue ) );
							pt2 = TimeValueToXY( new Point( s2.Time, s2.Value ) );
							drawingContext.DrawLine( new Pen( Brushes.Orange, 2 ), pt2, pt );
							drawingContext.DrawEllipse( Brushes.Orange, null, pt, 3, 3 );
						}

						if(sel1 && s1.IncomingCurve != IncomingCurves.Bezier)
						{
							double t = e.Outgoing( s - 1, s );
							pt = TimeValueToXY( new Point( s1.Time + 30, s1.Value + t ) );
							pt2 = TimeValueToXY( new Point( s1.Time, s1.Value ) );
							Vector v = pt - pt2; v.Normalize(); v *= 50d;
							drawingContext.DrawLine( new Pen( Brushes.Yellow, 2 ), pt2, pt2 + v );
						}

						break;
				}

			}

			// Drawn last, so the translucent selection rectangle sits on top of the curve and
			// keys.
			if(CurrentTask == Task.SelectRect)
			{
				Rect sel = new Rect( _startPoint, _endPoint );
				drawingContext.DrawRectangle( new SolidColorBrush( Color.FromArgb( 64, 255, 255, 255 ) ),
					new Pen( Brushes.White, 1 ), sel );
			}
		}
	}
}

/*
 * A button that, once clicked, samples the screen colour under the cursor into CurrentColor until
 * the left button is released. OnClick installs a window message hook and captures the mouse, and
 * the static Current field tells the static Hook which instance is sampling. Each sampled pixel
 * sets CurrentColor, whose change callback raises the bubbling CurrentColorChanged event. The
 * release handler removes the hook, clears Current and frees capture.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Diagnostics;
using PelbeTro.Utilities.Helpers;
using Color = System.Windows.Media.Color;

namespace PelbeTro.Comic.Controls {
	public class EyeDropper : Button {

		#region dependency properties

		public static readonly DependencyProperty CurrentColorProperty;

		#endregion

		static EyeDropper() {

			// The default is default(Color), with all four channels zero. The callback fires only
			// when a set value differs from the old one, so hovering over one colour raises no
			// repeated events.
			CurrentColorProperty = DependencyProperty.Register("CurrentColor",
																							typeof(Color),
																							typeof(EyeDropper),
																							new FrameworkPropertyMetadata(default(Color),
																																						new PropertyChangedCallback(OnCurrentColorChanged))
																						 );
			CurrentColorChangedEvent = EventManager.RegisterRoutedEvent("CurrentColorChanged",
																										RoutingStrategy.Bubble,
																										typeof(RoutedPropertyChangedEventHandler<Color>),
																										typeof(EyeDropper)
																								 );
		}

		public Color CurrentColor {
			get {
				return (Color)GetValue(CurrentColorProperty);
			}
			set {
				SetValue(CurrentColorProperty, value);
			}
		}

		#region events

		public static readonly RoutedEvent CurrentColorChangedEvent;

		public event RoutedPropertyChangedEventHandler<Color> CurrentColorChanged {
			add { AddHandler(CurrentColorChangedEvent, value); }
			remove { RemoveHandler(CurrentColorChangedEvent, value); }
		}
		#endregion

		private static void OnCurrentColorChanged( DependencyObject d, DependencyPropertyChangedEventArgs e ) {

			(d as EyeDropper).OnCurrentColorChanged((Color)e.OldValue, (Color)e.NewValue);
		}

		protected virtual void OnCurrentColorChanged( Color oldValue, Color newValue ) {

			RoutedPropertyChangedEventArgs<Color> args
			= new RoutedPropertyChangedEventArgs<Color>(oldValue, newValue);
			args.RoutedEvent = EyeDropper.CurrentColorChangedEvent;
			this.RaiseEvent(args);
		}

		#region private fields

		private const int WM_NCHITTEST = 0x0084;
		private const int WM_MOUSEMOVE = 0x0200;
		private const int WM_CAPTURECHANGED = 0x0215;

		private HwndSource _source;
		private bool _pipetteMode = false;
		/// <summary>
		/// The instance currently sampling, read by the static Hook. It is null when no sampling is
		/// active, which makes Hook ignore every message.
		/// </summary>
		private static EyeDropper Current;

		#endregion

		#region private methods

		protected override void OnClick() {

			Trace.WriteLine("OnClick");

			_pipetteMode = true;
			Current = this;
			// The hook attaches to the window hosting this button, and the same _source is needed
			// later to remove it.
			_source = PresentationSource.FromVisual(this) as HwndSource;
			_source.AddHook(Hook);

			CaptureMouse();
		}

		private void Pipette() {
			// Copies the single screen pixel at the cursor into a 1x1 bitmap and reads it back;
			// both GDI objects are disposed after each sample.
			using ( System.Drawing.Bitmap pixel = new System.Drawing.Bitmap(1, 1) )
			using ( Graphics g = Graphics.FromImage(pixel) ) {
				g.CopyFromScreen(new System.Drawing.Point(MouseHelper.CursorPos.X, MouseHelper.CursorPos.Y), new System.Drawing.Point(0, 0), new System.Drawing.Size(1, 1));
				System.Drawing.Color c = pixel.GetPixel(0, 0);
				CurrentColor = Color.FromArgb(c.A, c.R, c.G, c.B);
			}
		}

		protected override void OnMouseLeftButtonUp( MouseButtonEventArgs e ) {

			Trace.WriteLine("OnMouseLeftButtonUp: _pipetteMode = " + _pipetteMode);

			// While sampling, a release ends it (hook, capture) in place of the base release handling.
			if ( _pipetteMode ) {
				_pipetteMode = false;
				_source.RemoveHook(Hook);
				Current = null;
				ReleaseMouseCapture();
			}
			else base.OnMouseLeftButtonUp(e);
		}

		private static IntPtr Hook( IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
									ref bool handled ) {
			if ( Current == null ) return IntPtr.Zero;
			if ( Current._source == null ) return IntPtr.Zero;
			switch ( msg ) {
				// While sampling, a hit-test message also takes capture back to the hosting
				// window, then samples and redraws the button.
				case WM_NCHITTEST: {
						int previousCapture;
						previousCapture = 0;
						if ( Current._pipetteMode ) previousCapture = MouseHelper.SetCapture(Current._source.Handle.ToInt32());
						Current.Pipette();
						Current.InvalidateVisual();
						handled = true;
					}
					break;
				// If another window took capture during sampling, capture is taken back so mouse
				// messages keep arriving here.
				case WM_CAPTURECHANGED: {
						int previousCapture;
						int capture;
						previousCapture = 0;
						capture = 0;
						if ( Current._pipetteMode ) {

							capture = MouseHelper.GetCapture(Current._source.Handle.ToInt32());
							if ( capture != Current._source.Handle.ToInt32() )
								previousCapture = MouseHelper.SetCapture(Current._source.Handle.ToInt32());
						}
						handled = true;
					}
					break;
				case WM_MOUSEMOVE:
					if ( Current._pipetteMode ) {
						Current.Pipette();
						Current.InvalidateVisual();
						handled = true;
					}
					break;

			}
			// Messages marked handled are not passed on to WPF's own processing; other messages
			// continue normally.
			return IntPtr.Zero;
		}

		#endregion
	}
}

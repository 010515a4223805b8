/*
 * A dialog for adding a ruler tick. OK and Cancel set DialogResult, and choosing vertical or
 * horizontal caps the position control at the matching maximum.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeTro.Comic.Controls;
using PelbeTro.Controls;

namespace PelbeTro.Comic {
	public partial class NewRulerTick : Window {

		public NewRulerTick() {

			InitializeComponent();

			Icon = Infos.IconWindow;
		}

		/// <summary>
		/// Both maxima must be set before the direction changes, since they are copied into
		/// position only inside the Checked handlers.
		/// </summary>
		private double _verticalMaximum;
		public double VerticalMaximum {
			get { return _verticalMaximum; }
			set { _verticalMaximum = value; }
		}

		private double _horizontalMaximum;
		public double HorizontalMaximum {
			get { return _horizontalMaximum; }
			set { _horizontalMaximum = value; }
		}

		private void ok_Click( object sender, RoutedEventArgs e ) {

			DialogResult = true;
		}

		private void cancel_Click( object sender, RoutedEventArgs e ) {

			DialogResult = false;
		}

		private void vertical_Checked( object sender, RoutedEventArgs e ) {

			if ( position != null ) position.Maximum = VerticalMaximum;
		}

		private void horizontal_Checked( object sender, RoutedEventArgs e ) {
			
			if ( position != null ) position.Maximum = HorizontalMaximum;
		}
	}
}

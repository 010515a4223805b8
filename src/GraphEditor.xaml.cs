/*
 * Provides a WPF editing panel for the keyframes of the envelope shown in envelopeBox. On Loaded
 * it puts an EnvelopeBoxAdorner over that box, and the adorner holds the selected keys. Every edit
 * control writes its new value into all selected keys and then redraws the adorner. When the
 * selection changes, each field shows the first key's value, or "---" when the keys disagree.
 * Handlers that use _adorner rely on Loaded having created it.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using PelbeTro.Controls;
using PelbeTro.Math;

namespace PelbeTro.Comic {
	public partial class GraphEditor:UserControl {
		/// <summary>
		/// Created once in UserControl_Loaded. Its SelectedKeys collection is the set of keys that
		/// every editing handler changes.
		/// </summary>
		EnvelopeBoxAdorner _adorner;

		public GraphEditor() {
			this.InitializeComponent();
		}

		private void preBehavior_SelectionChanged(object sender,SelectionChangedEventArgs e) {
			// The combo box index is cast straight to Behavior, so the order of the items must
			// match the order of the enum.
			this.envelopeBox.env.PreBehavior=(PelbeTro.Math.Behavior)this.preBehavior.SelectedIndex;
			this.envelopeBox.InvalidateVisual();
		}

		private void postBehavior_SelectionChanged(object sender,SelectionChangedEventArgs e) {
			this.envelopeBox.env.PostBehavior=(PelbeTro.Math.Behavior)this.postBehavior.SelectedIndex;
			this.envelopeBox.InvalidateVisual();
		}

		private void UserControl_Loaded(object sender,RoutedEventArgs e) {
			// Loaded can be raised more than once. The guard keeps a single adorner and a single
			// CollectionChanged subscription.
			if(this._adorner==null) {
				this._adorner=new EnvelopeBoxAdorner(this.envelopeBox);
				this._adorner.SelectedKeys.CollectionChanged+=new NotifyCollectionChangedEventHandler(SelectedKeys_CollectionChanged);
				AdornerLayer.GetAdornerLayer(this.envelopeBox).Add(this._adorner);

				// One binding is shared by all the editing controls, so they are enabled only
				// while the adorner reports selected items.
				Binding bind=new Binding("HasSelectedItems");
				bind.Source=this._adorner;
				this.incomingCurve.SetBinding(UIElement.IsEnabledProperty,bind);
				this.frame.SetBinding(UIElement.IsEnabledProperty,bind);
				this.value.SetBinding(UIElement.IsEnabledProperty,bind);
				this.tension.SetBinding(UIElement.IsEnabledProperty,bind);
				this.continuity.SetBinding(UIElement.IsEnabledProperty,bind);
				this.bias.SetBinding(UIElement.IsEnabledProperty,bind);
				this.resetTCB.SetBinding(UIElement.IsEnabledProperty,bind);
			}
		}

		private void tension_ValueChanged(object sender,RoutedPropertyChangedEventArgs<double> e) {
			foreach(KeyFrame k in this._adorner.SelectedKeys) {
				// Index 0 is the slot that tension_DragDelta reads back as Tension. Indexes 1 and
				// 2 play the same role for Continuity and Bias.
				k.Parameters[0]=e.NewValue;
			}
			this._adorner.InvalidateVisual();
		}

		private void continuity_ValueChanged(object sender,RoutedPropertyChangedEventArgs<double> e) {
			foreach(KeyFrame k in this._adorner.SelectedKeys) {
				k.Parameters[1]=e.NewValue;
			}
			this._adorner.InvalidateVisual();
		}

		private void bias_ValueChanged(object sender,RoutedPropertyChangedEventArgs<double> e) {
			foreach(KeyFrame k in this._adorner.SelectedKeys) {
				k.Parameters[2]=e.NewValue;
			}
			this._adorner.InvalidateVisual();
		}

		/// <summary>
		/// Shows the first key's value only when every selected key has the same value. For
		/// example, values 2 and 2 show "2", while 2 and 3 show "---". With an empty selection the
		/// text is left unchanged.
		/// </summary>
		private void ToValueText() {
			if(this._adorner.SelectedKeys.Count>0) {
				double val=this._adorner.SelectedKeys[0].Value;
				for(int i=1;i<this._adorner.SelectedKeys.Count;i++) {
					if(this._adorner.SelectedKeys[i].Value!=val) {
						this.value.Text="---";
						return;
					}
				}
				this.value.Text=val.ToString();
			}
		}

		private void FromValueText() {
			// "---" marks mixed values, so returning here leaves every key's own value intact.
			if(this.value.Text=="---") {
				return;
			} else {
				try {
					// If parsing fails, the exception is swallowed and no key is changed.
					double f=double.Parse(this.value.Text);

					for(int i=0;i<this._adorner.SelectedKeys.Count;i++) {
						this._adorner.SelectedKeys[i].Value=f;
					}
					this._adorner.InvalidateVisual();
				} catch(Exception) {
				}
			}
		}

		private void valuePanner_DragDelta(object sender,DragDeltaEventArgs e) {
			foreach(KeyFrame frame in this._adorner.SelectedKeys) {
				// The horizontal pixel delta is added one to one, so a 10 px drag to the right
				// adds 10 to every selected value.
				frame.Value+=e.HorizontalChange;
			}
			this.ToValueText();
			this._adorner.InvalidateVisual();
		}

		private void value_GotFocus(object sender,RoutedEventArgs e) {
			((TextBox)sender).SelectAll();
			e.Handled=true;
		}

		private void value_LostFocus(object sender,RoutedEventArgs e) {
			this.FromValueText();
		}

		private void value_KeyDown(object sender,KeyEventArgs e) {
			if(e.Key==Key.Return||e.Key==Key.Escape) {
				// Return and Escape both commit the text, and passing null is harmless because
				// value_LostFocus ignores its arguments. Return also reselects the text for the
				// next entry.
				this.value_LostFocus(sender,null);
				if(e.Key==Key.Return) {
					((TextBox)sender).SelectAll();
				}
			}
		}

		private void continuity_DragDelta(object sender,DragDeltaEventArgs e) {
			double value=0;
			string text="";
			for(int i=0;i<this._adorner.SelectedKeys.Count;i++) {
				KeyFrame frame=this._adorner.SelectedKeys[i];
				// Each pixel changes the parameter by 0.005, clamped to [-1,1]. A 40 px drag adds
				// 0.2, so a start of 0.9 ends at 1.0.
				frame.Parameters[1]=MathHelper.Clamp(frame.Parameters[1]+e.HorizontalChange*.005,-1,1);
				// The first key sets the text, rounded to 3 places. Any later key whose unrounded
				// value differs turns it into "---".
				if(i==0) {
					value=frame.Continuity;
					text=System.Math.Round(value,3).ToString();
				} else {
					if(frame.Continuity!=value)
						text="---";
				}
			}
			this.continuity.Text=text;
			this._adorner.InvalidateVisual();
		}

		private void tension_DragDelta(object sender,DragDeltaEventArgs e) {
			double value=0;
			string text="";
			for(int i=0;i<this._adorner.SelectedKeys.Count;i++) {
				KeyFrame frame=this._adorner.SelectedKeys[i];
				// Same scheme as continuity_DragDelta, applied to index 0.
				frame.Parameters[0]=MathHelper.Clamp(frame.Parameters[0]+e.HorizontalChange*.005,-1,1);
				if(i==0) {
					value=frame.Tension;
					text=System.Math.Round(value,3).ToString();
				} else {
					if(frame.Tension!=value)
						text="---";
				}
			}
			this.tension.Text=text;
			this._adorner.InvalidateVisual();
		}

		private void bias_DragDelta(object sender,DragDeltaEventArgs e) {
			double value=0;
			string text="";
			for(int i=0;i<this._adorner.SelectedKeys.Count;i++) {
				KeyFrame frame=this._adorner.SelectedKeys[i];
				// Same scheme applied to index 2.
				frame.Parameters[2]=MathHelper.Clamp(frame.Parameters[2]+e.HorizontalChange*.005,-1,1);
				if(i==0) {
					value=frame.Bias;
					text=System.Math.Round(value,3).ToString();
				} else {
					if(frame.Bias!=value)
						text="---";
				}
			}
			this.bias.Text=text;
			this._adorner.InvalidateVisual();
		}

		private void SelectedKeys_CollectionChanged(object sender,NotifyCollectionChangedEventArgs e) {
			// An empty selection leaves the fields as they were, and the binding disables them.
			if(this._adorner.SelectedKeys.Count>0) {
				string tension=System.Math.Round(this._adorner.SelectedKeys[0].Tension,3).ToString();
				string continuity=System.Math.Round(this._adorner.SelectedKeys[0].Continuity,3).ToString();
				string bias=System.Math.Round(this._adorner.SelectedKeys[0].Bias,3).ToString();
				bool enableUnknownCurve=false;
				foreach(KeyFrame key in this._adorner.SelectedKeys) {
					if(key.Tension!=this._adorner.SelectedKeys[0].Tension) tension="---";
					if(key.Continuity!=this._adorner.SelectedKeys[0].Continuity) continuity="---";
					if(key.Bias!=this._adorner.SelectedKeys[0].Bias) bias="---";
					if(key.IncomingCurve!=this._adorner.SelectedKeys[0].IncomingCurve) enableUnknownCurve=true;
				}
				this.tension.Text=tension;
				this.continuity.Text=continuity;
				this.bias.Text=bias;
				this.ToValueText();
				if(enableUnknownCurve) {
					// When incoming curves are mixed, a sixth "---" item is added and selected.
					// The Count check stops the item from being added twice.
					if(this.incomingCurve.Items.Count<6) {
						this.incomingCurve.Items.Add("---");
						this.incomingCurve.SelectedIndex=5;
					}
				}
			}
		}

		private void incomingCurve_SelectionChanged(object sender,SelectionChangedEventArgs e) {
			if(e.AddedItems.Count>0) {
				int idx=this.incomingCurve.Items.IndexOf(e.AddedItems[0]);
				// Only the first five items are real choices. Picking one of them removes the
				// "---" placeholder, and picking the placeholder (index 5) changes no key.
				if(idx<5) {
					if(this.incomingCurve.Items.Count==6)
						this.incomingCurve.Items.RemoveAt(5);
	
					// This can run before Loaded creates the adorner. In that case only the
					// placeholder is cleaned up.
					if(this._adorner!=null) {
						// List position 2 is stored as IncomingCurves value 5. Positions 0, 1, 3
						// and 4 are cast unchanged.
						if(idx==2)
							idx=5;
						foreach(KeyFrame frame in this._adorner.SelectedKeys) {
							frame.IncomingCurve=(IncomingCurves)idx;
						}
						this._adorner.InvalidateVisual();
					}
				}
			}
		}
	}
}

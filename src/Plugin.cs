/*
 * Holds one plugin entry for data binding: a name, category, tooltip, icon, a command with its
 * parameter, and an enabled flag. Only IsEnabled raises PropertyChanged, so later changes to the
 * other properties do not reach bound views.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;

using PelbeTro.Controls;

namespace PelbeTro.Comic
{
    public class Plugin : INotifyPropertyChanged
    {
        #region properties
		
		bool _isEnabled = false;
		
        public String Name { get; set; }
        public String Category { get; set; }
        public String ToolTip { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public ImageSource Icon { get; set; }
        public bool IsEnabled {
			get { 
				return _isEnabled; 
			}
			set {
				// Equal assignments are skipped, so listeners are notified only of real changes.
				if (_isEnabled != value) { 
					_isEnabled = value; 
					RaisePropertyChanged("IsEnabled");
				}
			}
		}
        #endregion

        #region INotifyPropertyChanged
        /// <summary>
        /// Backing delegate for the explicit add/remove accessors, which lets RaisePropertyChanged
        /// invoke it directly.
        /// </summary>
        private PropertyChangedEventHandler PropertyChangedEvent;
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChangedEvent += value; }
            remove { PropertyChangedEvent -= value; }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            // The delegate is null while no handler is attached.
            if (PropertyChangedEvent != null) {
                PropertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}

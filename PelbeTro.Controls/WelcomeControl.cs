/*
 * Hosts a start page in a templated WebBrowser and turns its template buttons and special links
 * into bubbling routed events. OnApplyTemplate wires the New, Open and Close buttons through Hook,
 * subscribes to the browser's Navigating event and then loads Url; a later change of Url navigates
 * the same browser. Navigation to a URI whose scheme is command is cancelled and reported as the
 * Command event instead, so the page stays where it is.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeTro.Controls
{
    /// <summary>
    /// The start page: the page at Url, with buttons that raise New, Open and Close. A link of the
    /// page to "command:name" raises Command with that name instead of leaving the page.
    /// </summary>
    [TemplatePart(Name = "PART_Browser", Type = typeof(WebBrowser))]
    [TemplatePart(Name = "PART_New", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Open", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Close", Type = typeof(ButtonBase))]
    public class WelcomeControl : Control
    {
        /// <summary>
        /// Null until a template supplying PART_Browser is applied; Navigate does nothing while it
        /// is null.
        /// </summary>
        private WebBrowser _browser;

        static WelcomeControl()
        {
            // Lets the control find a default style keyed by its own type rather than by
            // Control's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WelcomeControl), new FrameworkPropertyMetadata(typeof(WelcomeControl)));
        }

        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register("Url", typeof(Uri), typeof(WelcomeControl), new FrameworkPropertyMetadata(null, OnUrlChanged));

        /// <summary>
        /// The page shown; null shows none.
        /// </summary>
        public Uri Url
        {
            get { return (Uri)GetValue(UrlProperty); }
            set { SetValue(UrlProperty, value); }
        }

        /// <summary>
        /// Before the template is applied this call finds no browser; OnApplyTemplate then loads
        /// the Url itself.
        /// </summary>
        private static void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WelcomeControl)d).Navigate();
        }

        #region Events
        public static readonly RoutedEvent NewEvent =
            EventManager.RegisterRoutedEvent("New", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WelcomeControl));
        public static readonly RoutedEvent OpenEvent =
            EventManager.RegisterRoutedEvent("Open", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WelcomeControl));
        public static readonly RoutedEvent CloseEvent =
            EventManager.RegisterRoutedEvent("Close", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WelcomeControl));
        public static readonly RoutedEvent CommandEvent =
            EventManager.RegisterRoutedEvent("Command", RoutingStrategy.Bubble, typeof(CommandEventHandler), typeof(WelcomeControl));

        /// <summary>
        /// The user asked for a new document.
        /// </summary>
        public event RoutedEventHandler New
        {
            add { AddHandler(NewEvent, value); }
            remove { RemoveHandler(NewEvent, value); }
        }

        /// <summary>
        /// The user asked to open a document.
        /// </summary>
        public event RoutedEventHandler Open
        {
            add { AddHandler(OpenEvent, value); }
            remove { RemoveHandler(OpenEvent, value); }
        }

        /// <summary>
        /// The user asked to quit.
        /// </summary>
        public event RoutedEventHandler Close
        {
            add { AddHandler(CloseEvent, value); }
            remove { RemoveHandler(CloseEvent, value); }
        }

        /// <summary>
        /// A "command:" link of the page was followed.
        /// </summary>
        public event CommandEventHandler Command
        {
            add { AddHandler(CommandEvent, value); }
            remove { RemoveHandler(CommandEvent, value); }
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A part that is missing or is not a ButtonBase is skipped without error.
            Hook("PART_New", NewEvent);
            Hook("PART_Open", OpenEvent);
            Hook("PART_Close", CloseEvent);
            _browser = GetTemplateChild("PART_Browser") as WebBrowser;
            if (_browser != null)
            {
                _browser.Navigating += delegate(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
                {
                    // System.Uri lowercases Scheme, so COMMAND:new matches as well; links with any
                    // other scheme navigate normally.
                    if (e.Uri != null && e.Uri.Scheme == "command")
                    {
                        e.Cancel = true;
                        // For a link such as command:new, the AbsolutePath passed on is new.
                        RaiseEvent(new CommandEventArgs(CommandEvent, e.Uri.AbsolutePath));
                    }
                };
                // Loads a Url that was set before the template existed, or loads it again into a
                // new browser after a template change.
                Navigate();
            }
        }

        private void Hook(string part, RoutedEvent routedEvent)
        {
            ButtonBase button = GetTemplateChild(part) as ButtonBase;
            // Each click raises a fresh routed event from this control, so handlers see the
            // WelcomeControl rather than the button as the source.
            if (button != null)
                button.Click += delegate { RaiseEvent(new RoutedEventArgs(routedEvent)); };
        }

        private void Navigate()
        {
            if (_browser != null && Url != null)
                _browser.Navigate(Url);
        }
    }
}

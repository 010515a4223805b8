using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Content control that shows its content through the <see cref="ZoomContentPresenter"/>
    /// named PART_ZoomContentPresenter in its template, so the content can be zoomed, panned and
    /// rotated.
    /// </summary>
    public class ZoomViewer : ContentControl
    {
        /// <summary>
        /// Identifies the ScaleChanged event, raised when the presenter's scale changes.
        /// </summary>
        public static readonly RoutedEvent ScaleChangedEvent = ZoomContentPresenter.ScaleChangedEvent.AddOwner(typeof(ZoomViewer));

        /// <summary>
        /// Identifies the ContentChanged event.
        /// </summary>
        public static readonly RoutedEvent ContentChangedEvent = EventManager.RegisterRoutedEvent(
            "ContentChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(ZoomViewer));

        private ZoomContentPresenter _zoomContentPresenter;

        static ZoomViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ZoomViewer), new FrameworkPropertyMetadata(typeof(ZoomViewer)));
        }

        /// <summary>
        /// Raised when the zoom factor of the view changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ScaleChanged
        {
            add { AddHandler(ScaleChangedEvent, value); }
            remove { RemoveHandler(ScaleChangedEvent, value); }
        }

        /// <summary>
        /// Raised after the content has changed and the new content is shown.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<object> ContentChanged
        {
            add { AddHandler(ContentChangedEvent, value); }
            remove { RemoveHandler(ContentChangedEvent, value); }
        }

        /// <summary>
        /// Gets the presenter of the template, or null before the template is applied.
        /// </summary>
        public ZoomContentPresenter ZoomContentPresenter
        {
            get { return _zoomContentPresenter; }
        }

        /// <summary>
        /// Finds the presenter in the template and hands it the content.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_zoomContentPresenter != null)
                _zoomContentPresenter.Content = null;
            _zoomContentPresenter = GetTemplateChild("PART_ZoomContentPresenter") as ZoomContentPresenter;
            if (_zoomContentPresenter != null)
                _zoomContentPresenter.Content = Content;
        }

        /// <summary>
        /// Hands the new content to the presenter, then calls <see cref="OnChildChanged"/>.
        /// </summary>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (_zoomContentPresenter != null)
                _zoomContentPresenter.Content = newContent;
            OnChildChanged(oldContent, newContent);
        }

        /// <summary>
        /// Called once the presenter shows the new content; raises ContentChanged. Derived
        /// classes attach their adorners to the new content here.
        /// </summary>
        protected virtual void OnChildChanged(object oldContent, object newContent)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldContent, newContent, ContentChangedEvent));
        }
    }
}

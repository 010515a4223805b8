/*
 * Shades the part of a PanelEntity's parent container that lies outside the entity's shape, and
 * outlines that shape, drawing in the entity's coordinate space. OnRender maps the container's
 * corners into the entity, scales the shape's rendered geometry to the entity's size, and
 * subtracts it from the container outline. The pen thickness is divided by the zoom of the nearest
 * ZoomContentPresenter ancestor.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Documents;
using PelbeTro.Controls;
using PelbeTro.Design;

namespace PelbeTro.Comic.Adorners
{
    public class RegionOfInterestAdorner : Adorner
    {
		public static readonly DependencyProperty BrushProperty = DependencyProperty.Register(
					"Brush",
					typeof(Brush),
					typeof(RegionOfInterestAdorner),
					new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty PenProperty = DependencyProperty.Register(
					"Pen",
					typeof(Pen),
					typeof(RegionOfInterestAdorner),
					new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnPenChanged));
		public Brush Brush
		{
			get { return (Brush)GetValue(BrushProperty); }
			set { SetValue(BrushProperty, value); }
		}
		public Pen Pen
		{
			get { return (Pen)GetValue(PenProperty); }
			set { SetValue(PenProperty, value); }
		}
		private static void OnPenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((RegionOfInterestAdorner)d).OnPenChanged((Pen)e.OldValue, (Pen)e.NewValue);
		}
		protected virtual void OnPenChanged(Pen oldValue, Pen newValue)
		{
			// OnRender overwrites Pen.Thickness, so the unscaled thickness is saved here whenever
			// a different pen is assigned.
			if (newValue != null && oldValue != newValue)
				_penThickness = newValue.Thickness;
		}
        double _penThickness;
        public RegionOfInterestAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            // Lets mouse input pass through to the adorned element.
            IsHitTestVisible = false;
            Brush = new SolidColorBrush(Color.FromArgb(192, 255, 0, 0));
            Pen = new Pen(Brushes.Yellow, 3);
        }

        /// <summary>
        /// Example: a Scale of 2 gives 0.5, so a 3 pixel pen is drawn 1.5 units thick and still
        /// shows 3 pixels on screen.
        /// </summary>
        private double GetScale()
		{
			DependencyObject dep = AdornedElement;
			while (!(dep is ZoomContentPresenter))
				dep = VisualTreeHelper.GetParent(dep);
			return 1.0 / ((ZoomContentPresenter)dep).Scale;
		}
		
        protected override void OnRender(DrawingContext dc)
        {
			PanelEntity entity = AdornedElement as PanelEntity;
			if (entity != null)
			{
				double scale = GetScale();
				ContainerEntity container = entity.Parent as ContainerEntity;
				if ((Pen != null))
					Pen.Thickness = _penThickness * scale;
				Rect frmRect = new Rect(0, 0, entity.Width, entity.Height);
				Rect contRect = new Rect(0, 0, container.Width , container.Height);
				// The container may be rotated or skewed relative to the entity, so its four
				// corners are mapped one by one and joined into a closed quadrilateral.
				Point topLeft1 = container.TransformToDescendant(entity).Transform(contRect.TopLeft);
				Point topRight1 = container.TransformToDescendant(entity).Transform(contRect.TopRight);
				Point bottomRight1 = container.TransformToDescendant(entity).Transform(contRect.BottomRight);
				Point bottomLeft1 = container.TransformToDescendant(entity).Transform(contRect.BottomLeft);
				PathGeometry oppositeRects = new PathGeometry();
				PathFigure figure = new PathFigure();
				oppositeRects.Figures.Add(figure);
				figure.StartPoint = topLeft1;
				figure.Segments.Add(new LineSegment(topRight1, true));
				figure.Segments.Add(new LineSegment(bottomRight1, true));
				figure.Segments.Add(new LineSegment(bottomLeft1, true));
				figure.Segments.Add(new LineSegment(topLeft1, true));

				Geometry shapeGeometry = entity.Shape.RenderedGeometry;
				shapeGeometry.Transform = Transform.Identity;
				Matrix m;
				m = new Matrix();
				// Translation comes before scaling: with bounds at (10,10) sized 50×25 and an
				// entity 100×50, the corner (60,35) moves to (50,25) and then to (100,50).
				m.Translate(-shapeGeometry.Bounds.X, -shapeGeometry.Bounds.Y); 
				m.Scale(frmRect.Width / shapeGeometry.Bounds.Width, frmRect.Height / shapeGeometry.Bounds.Height);
				shapeGeometry.Transform = new MatrixTransform(m);
				// Exclude leaves the container area minus the shape, so the brush fills only
				// around the region.
				PathGeometry comb = Geometry.Combine(oppositeRects, shapeGeometry, GeometryCombineMode.Exclude, Transform.Identity);

				dc.DrawGeometry(Brush, null, comb);
				dc.DrawGeometry(null, Pen, shapeGeometry);
			}
        }
    }
}

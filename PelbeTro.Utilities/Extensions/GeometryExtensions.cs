using System;
using System.Windows;
using System.Windows.Media;

namespace PelbeTro.Utilities.Extensions
{
    /// <summary>
    /// What <see cref="GeometryExtensions.Adjust"/> changes besides the size.
    /// </summary>
    [Flags]
    public enum AdjustFlags
    {
        /// <summary>The geometry keeps its place.</summary>
        None = 0,
        /// <summary>The geometry moves to the place of the bounds.</summary>
        Location = 1
    }

    /// <summary>
    /// Geometry extensions.
    /// </summary>
    public static class GeometryExtensions
    {
        /// <summary>
        /// Returns a copy of the geometry stretched into <paramref name="bounds"/> as
        /// <paramref name="stretch"/> says, moved to the top left corner of the bounds with
        /// <see cref="AdjustFlags.Location"/>, then taken through <paramref name="transform"/>
        /// (e.g. into the coordinates of another visual). Empty bounds leave size and place.
        /// </summary>
        public static Geometry Adjust(this Geometry geometry, Rect bounds, Stretch stretch, GeneralTransform transform, AdjustFlags flags)
        {
            Geometry result = geometry.Clone();
            TransformGroup group = new TransformGroup();
            if (result.Transform != null)
                group.Children.Add(result.Transform);

            Rect own = geometry.Bounds;
            if (!bounds.IsEmpty && !own.IsEmpty)
            {
                double scaleX = (own.Width > 0) ? bounds.Width / own.Width : 1;
                double scaleY = (own.Height > 0) ? bounds.Height / own.Height : 1;
                if (stretch == Stretch.None)
                    scaleX = scaleY = 1;
                else if (stretch == Stretch.Uniform)
                    scaleX = scaleY = System.Math.Min(scaleX, scaleY);
                else if (stretch == Stretch.UniformToFill)
                    scaleX = scaleY = System.Math.Max(scaleX, scaleY);
                Point origin = ((flags & AdjustFlags.Location) != 0) ? bounds.TopLeft : own.TopLeft;
                group.Children.Add(new ScaleTransform(scaleX, scaleY));
                group.Children.Add(new TranslateTransform(origin.X - own.X * scaleX, origin.Y - own.Y * scaleY));
            }

            Transform affine = transform as Transform;
            if (affine != null)
                group.Children.Add(affine);
            result.Transform = group;
            return result;
        }
    }
}

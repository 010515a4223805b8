using System.Windows.Media;

namespace PelbeTro.Design
{
    /// <summary>
    /// Entities grouped to be moved, scaled and turned as one; a group has no background of its
    /// own.
    /// </summary>
    public class GroupEntity : Entity
    {
        /// <summary>
        /// Draws nothing: only the grouped entities show.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
        }
    }
}

using System.Windows;

namespace PelbeTro.Design
{
    /// <summary>
    /// An entity that new entities can be put into, such as a page or a panel; it clips what it
    /// holds to its bounds.
    /// </summary>
    public class ContainerEntity : Entity
    {
        /// <summary>
        /// Set on a child, keeps it from being selected.
        /// </summary>
        public static readonly DependencyProperty IsLockedProperty =
            DependencyProperty.RegisterAttached("IsLocked", typeof(bool), typeof(ContainerEntity), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Creates an empty container.
        /// </summary>
        public ContainerEntity()
        {
            ClipToBounds = true;
        }
    }
}

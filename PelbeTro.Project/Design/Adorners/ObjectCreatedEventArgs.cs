using System;
using PelbeTro.Design;

namespace PelbeTro.Project.Design.Adorners
{
    /// <summary>
    /// Handles the creation of an entity by a <see cref="CreateObjectAdorner"/>.
    /// </summary>
    public delegate void ObjectCreatedEventHandler(object sender, ObjectCreatedEventArgs e);

    /// <summary>
    /// Tells which entity a <see cref="CreateObjectAdorner"/> created.
    /// </summary>
    public class ObjectCreatedEventArgs : EventArgs
    {
        private Entity _entity;

        /// <summary>
        /// Creates the arguments for <paramref name="entity"/>.
        /// </summary>
        public ObjectCreatedEventArgs(Entity entity)
        {
            _entity = entity;
        }

        /// <summary>
        /// Gets the created entity, already in its container.
        /// </summary>
        public Entity Entity
        {
            get { return _entity; }
        }
    }
}

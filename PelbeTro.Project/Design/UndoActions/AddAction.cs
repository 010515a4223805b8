using System;
using PelbeTro.Design;
using PelbeTro.Utilities;

namespace PelbeTro.Project.Design.UndoActions
{
    /// <summary>
    /// Undoes the adding or the removing of entities. It is built while the entities are in their
    /// containers: right after they were added, or right before they are removed.
    /// </summary>
    public class AddAction : UndoAction
    {
        private Entity[] _parents;
        private int[] _indexes;
        private bool _inTree;

        /// <summary>
        /// Creates the action on <paramref name="items"/> (entities), which were just added when
        /// <paramref name="added"/> is true, or are about to be removed.
        /// </summary>
        public AddAction(object[] items, bool added, string name)
            : base(ToEntities(items))
        {
            Name = name;
            _inTree = added;
            _parents = new Entity[items.Length];
            _indexes = new int[items.Length];
            RecordPlaces();
        }

        private static Entity[] ToEntities(object[] items)
        {
            Entity[] entities = items as Entity[];
            if (entities == null)
            {
                entities = new Entity[items.Length];
                Array.Copy(items, entities, items.Length);
            }
            return entities;
        }

        private void RecordPlaces()
        {
            for (int i = 0; i < _items.Length; i++)
            {
                Entity parent = ((Entity)_items[i]).ParentEntity;
                _parents[i] = parent;
                _indexes[i] = (parent != null) ? parent.Children.IndexOf((Entity)_items[i]) : -1;
            }
        }

        /// <summary>
        /// Each add or remove is its own step: removing what was just added must stay undoable.
        /// </summary>
        public override bool CanMerge(UndoAction previousAction)
        {
            return false;
        }

        /// <summary>
        /// Removes the entities if they are in their containers, else puts them back where they
        /// were.
        /// </summary>
        public override void Commit()
        {
            if (_inTree)
            {
                RecordPlaces();
                for (int i = 0; i < _items.Length; i++)
                {
                    if (_parents[i] != null)
                        _parents[i].Children.Remove((Entity)_items[i]);
                }
            }
            else
            {
                // Lowest places first, so that each entity finds its place again.
                int[] order = new int[_items.Length];
                for (int i = 0; i < order.Length; i++)
                    order[i] = i;
                Array.Sort((int[])_indexes.Clone(), order);
                foreach (int i in order)
                {
                    if (_parents[i] != null)
                        _parents[i].Children.Insert(System.Math.Min(_indexes[i], _parents[i].Children.Count), (Entity)_items[i]);
                }
            }
            _inTree = !_inTree;
        }
    }
}

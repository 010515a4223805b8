using System;
using System.Collections.Generic;
using PelbeTro.Utilities;
using Xunit;

namespace Comic.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// A value holder and an action that swaps its saved value with the current one, as the
        /// program's actions do.
        /// </summary>
        private class Box
        {
            public int Value;
        }

        private class SetValueAction : UndoAction
        {
            private int _saved;

            public SetValueAction(Box box, string name)
                : base(box)
            {
                _saved = box.Value;
                Name = name;
            }

            public SetValueAction(Box[] boxes)
                : base(boxes)
            {
            }

            public override void Commit()
            {
                Box box = (Box)_items[0];
                int current = box.Value;
                box.Value = _saved;
                _saved = current;
            }
        }

        private static void Set(UndoManager manager, Box box, int value, string name)
        {
            UndoAction action = new SetValueAction(box, name);
            box.Value = value;
            manager.Register(action);
        }

        [Fact]
        public void UndoRedo_RestoresStatesInOrder()
        {
            UndoManager manager = new UndoManager();
            int changes = 0;
            manager.UndoManagerChanged += delegate { changes++; };
            Box a = new Box();
            Box b = new Box();
            Set(manager, a, 1, "a");
            Set(manager, b, 2, "b");
            Assert.Equal(new[] { "b", "a" }, new[] { manager.UndoList[0].ToString(), manager.UndoList[1].ToString() });

            object[] targets = manager.Undo();
            Assert.Same(b, targets[0]);
            Assert.IsType<Box[]>(targets);
            Assert.Equal(0, b.Value);
            Assert.Equal(1, a.Value);
            manager.Undo();
            Assert.Equal(0, a.Value);
            Assert.False(manager.CanUndo);
            Assert.Equal("a", manager.RedoList[0].Name);

            manager.Redo();
            Assert.Equal(1, a.Value);
            Assert.Equal(0, b.Value);
            Assert.True(manager.CanRedo);
            Assert.Equal(5, changes);

            // A new action after an undo drops what could be redone.
            Set(manager, b, 3, "b2");
            Assert.False(manager.CanRedo);
            manager.Undo();
            Assert.Equal(0, b.Value);
            Assert.Equal(1, a.Value);
        }

        [Fact]
        public void Register_MergesSameItemsAndSkipsWhileDisabled()
        {
            UndoManager manager = new UndoManager();
            Box a = new Box();
            Box b = new Box();
            Set(manager, a, 1, "drag");
            Set(manager, a, 2, "drag");
            Set(manager, b, 3, "other box");
            Assert.Equal(2, manager.UndoList.Count);
            Assert.False(manager.UndoList[0].CanMerge(new SetValueAction(new Box[] { b, a })));

            manager.IsEnabled = false;
            Set(manager, b, 4, "ignored");
            manager.IsEnabled = true;
            Assert.Equal(2, manager.UndoList.Count);

            manager.Undo();
            manager.Undo();
            Assert.Equal(0, a.Value);
            Assert.Equal(0, b.Value);
        }
    }
}

using System.Windows;
using PelbeTro.Design;
using PelbeTro.Project.Design.Entities;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Project.Design.UndoActions
{
    /// <summary>
    /// Undoes a change of a lettering's text, style and warp; it is built before the change.
    /// </summary>
    public class LetteringChangedAction : DependencyPropertiesAction
    {
        private static readonly DependencyProperty[] s_properties = new DependencyProperty[]
        {
            LetteringEntity.TextProperty, Entity.BackgroundProperty, LetteringEntity.FontProperty, LetteringEntity.FontStyleEnhProperty,
            LetteringEntity.PensProperty, LetteringEntity.SeedProperty, LetteringEntity.PositionJitterProperty, LetteringEntity.RotationJitterProperty,
            LetteringEntity.WavingProperty, LetteringEntity.HorizontalScaleProperty, LetteringEntity.VerticalScaleProperty,
            LetteringEntity.CharacterRotationProperty, LetteringEntity.MergeCharactersProperty, LetteringEntity.WrapGridProperty,
            FrameworkElement.WidthProperty, FrameworkElement.HeightProperty, Entity.PositionProperty
        };

        private double _lastWidth;
        private double _lastHeight;

        /// <summary>
        /// Keeps the current text, style, warp, size and position of <paramref name="lettering"/>.
        /// </summary>
        public LetteringChangedAction(LetteringEntity lettering)
            : base(lettering, s_properties, GetValues(lettering))
        {
            Name = StringTableHelper.GetString(typeof(LetteringChangedAction), "lettering");
            _lastWidth = lettering._lastWidth;
            _lastHeight = lettering._lastHeight;
        }

        private static object[] GetValues(LetteringEntity lettering)
        {
            object[] values = new object[s_properties.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = lettering.GetValue(s_properties[i]);
            return values;
        }

        /// <summary>
        /// Swaps the kept values, and the size the warp grid was made for, with the current ones.
        /// </summary>
        public override void Commit()
        {
            base.Commit();
            LetteringEntity lettering = (LetteringEntity)_items[0];
            double lastWidth = lettering._lastWidth;
            double lastHeight = lettering._lastHeight;
            lettering._lastWidth = _lastWidth;
            lettering._lastHeight = _lastHeight;
            _lastWidth = lastWidth;
            _lastHeight = lastHeight;
            lettering.InvalidateVisual();
        }
    }
}

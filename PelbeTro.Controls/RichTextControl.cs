using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeTro.Controls
{
    /// <summary>
    /// Rich text editor: a <see cref="RichTextBox"/> with a formatting <see cref="ToolBar"/> just
    /// above it, outside the control's bounds, so that the control covers exactly the text area.
    /// The toolbar scales from its bottom-left corner, so a RenderTransform that scales it keeps
    /// it on the text box.
    /// </summary>
    public class RichTextControl : FrameworkElement
    {
        private static bool s_useColorButton;

        private RichTextBox _richTextBox = new RichTextBox();
        private ToolBar _toolBar = new ToolBar();

        /// <summary>
        /// Aligns the selected paragraphs to the left.
        /// </summary>
        public Button alignLeft;

        /// <summary>
        /// Centres the selected paragraphs.
        /// </summary>
        public Button alignCenter;

        /// <summary>
        /// Aligns the selected paragraphs to the right.
        /// </summary>
        public Button alignRight;

        /// <summary>
        /// Justifies the selected paragraphs.
        /// </summary>
        public Button alignJustify;

        /// <summary>
        /// Turns bullets on or off for the selected paragraphs.
        /// </summary>
        public Button toggleBullets;

        /// <summary>
        /// Turns numbering on or off for the selected paragraphs.
        /// </summary>
        public Button toggleNumbering;

        /// <summary>
        /// Builds the toolbar: bold, italic, underline, the colour button when
        /// <see cref="UseColorButton"/> is set, alignment, bullets and numbering.
        /// </summary>
        public RichTextControl()
        {
            AddButton("B", EditingCommands.ToggleBold).FontWeight = FontWeights.Bold;
            AddButton("I", EditingCommands.ToggleItalic).FontStyle = FontStyles.Italic;
            AddButton("U", EditingCommands.ToggleUnderline);
            if (s_useColorButton)
            {
                ColorButton colorButton = new ColorButton();
                DependencyPropertyDescriptor.FromProperty(ColorButton.ColorProperty, typeof(ColorButton)).AddValueChanged(colorButton, ColorButton_ColorChanged);
                _toolBar.Items.Add(colorButton);
            }
            alignLeft = AddButton("Left", EditingCommands.AlignLeft);
            alignCenter = AddButton("Center", EditingCommands.AlignCenter);
            alignRight = AddButton("Right", EditingCommands.AlignRight);
            alignJustify = AddButton("Justify", EditingCommands.AlignJustify);
            toggleBullets = AddButton("Bullets", EditingCommands.ToggleBullets);
            toggleNumbering = AddButton("1.", EditingCommands.ToggleNumbering);
            _toolBar.RenderTransformOrigin = new Point(0d, 1d);

            AddVisualChild(_richTextBox);
            AddLogicalChild(_richTextBox);
            AddVisualChild(_toolBar);
            AddLogicalChild(_toolBar);
        }

        /// <summary>
        /// Gets or sets whether the editors created from now on offer a colour button for the
        /// text.
        /// </summary>
        public static bool UseColorButton
        {
            get { return s_useColorButton; }
            set { s_useColorButton = value; }
        }

        /// <summary>
        /// Gets the text box.
        /// </summary>
        public RichTextBox RichTextBox
        {
            get { return _richTextBox; }
        }

        /// <summary>
        /// Gets the formatting toolbar.
        /// </summary>
        public ToolBar ToolBar
        {
            get { return _toolBar; }
        }

        private Button AddButton(string text, RoutedUICommand command)
        {
            Button button = new Button();
            button.Content = text;
            button.ToolTip = command.Text;
            button.Command = command;
            button.CommandTarget = _richTextBox;
            _toolBar.Items.Add(button);
            return button;
        }

        private void ColorButton_ColorChanged(object sender, EventArgs e)
        {
            _richTextBox.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(((ColorButton)sender).Color));
        }

        /// <summary>
        /// Measures the toolbar at its own size; the control asks for the text box's size.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            _toolBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _richTextBox.Measure(constraint);
            return _richTextBox.DesiredSize;
        }

        /// <summary>
        /// Fills the control with the text box and puts the toolbar on top of it.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            _richTextBox.Arrange(new Rect(finalSize));
            Size toolBarSize = _toolBar.DesiredSize;
            _toolBar.Arrange(new Rect(new Point(0d, -toolBarSize.Height), toolBarSize));
            return finalSize;
        }

        /// <summary>
        /// Gets 2: the text box and the toolbar.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 2; }
        }

        /// <summary>
        /// Returns the text box (0) or the toolbar (1).
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            if (index == 0)
                return _richTextBox;
            if (index == 1)
                return _toolBar;
            throw new ArgumentOutOfRangeException("index");
        }
    }
}

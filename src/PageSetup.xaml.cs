/*
 * Page setup dialog with width, height and four margin inputs, plus paper presets read from the
 * application XML. Page sides are limited to 5 to 60 cm and margins to 0 to 10 cm, with each limit
 * converted through Unit.Convert. Choosing a preset by name fills in width, height and
 * orientation. In width_ValueChanged, a width and height that match a preset select that preset's
 * combo entry, and entry 0 is selected otherwise. OK is refused while the margins leave less than
 * 1 cm across or down the page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using PelbeTro.Controls;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Extensions;

namespace PelbeTro.Comic
{
    public partial class PageSetup
    {
        private List<Paper> _papers = new List<Paper>();
        public PageSetup()
        {
            InitializeComponent();

            Icon = Infos.IconWindow;

            ok.Click += ok_Click;
            cancel.Click += cancel_Click;

            width.Minimum = height.Minimum = Unit.Convert("5cm", "idu", "idu");
            width.Maximum = height.Maximum = Unit.Convert("60cm", "idu", "idu");

            left.Minimum = right.Minimum = top.Minimum = bottom.Minimum = Unit.Convert("0cm", "idu", "idu");
            left.Maximum = right.Maximum = top.Maximum = bottom.Maximum = Unit.Convert("10cm", "idu", "idu");

            // Any failure while reading the presets is swallowed, and presets added before the
            // failure stay in the list.
            try
            {
                XmlNodeList nodes = Infos.XmlDocument.SelectNodes("/Application/PaperSizes/PaperSize");
                foreach (XmlElement node in nodes)
                {
                    Paper paper = new Paper();
                    if (node.HasAttribute("Name"))
                        paper.Name = node.GetAttribute("Name");
                    // A missing attribute keeps the default: Name null, Width and Height 0,
                    // IsLandscape false.
                    if (node.HasAttribute("Width"))
                        paper.Width = Unit.Convert(node.GetAttribute("Width"), "idu", "idu");
                    if (node.HasAttribute("Height"))
                        paper.Height = Unit.Convert(node.GetAttribute("Height"), "idu", "idu");
                    if (node.HasAttribute("Orientation"))
                        paper.IsLandscape = string.Compare(node.GetAttribute("Orientation"), "Landscape", true) == 0;
                    _papers.Add(paper);
                    // Combo entries sit one place after their _papers index, as width_ValueChanged
                    // assumes (preset i is entry i + 1).
                    this.paperSizes.Items.Add(paper.Name);
                }
            }
            catch (Exception)
            {
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            // Example: width 21 cm with left 2 cm and right 19 cm gives 21 > 21 - 1 = 20, so the
            // dialog stays open and shows the message.
            if (left.Value + right.Value > width.Value - Unit.Convert("1cm", "idu", "idu") ||
                top.Value + bottom.Value > height.Value - Unit.Convert("1cm", "idu", "idu"))
            {
                PelbeTro.Window1.Current.ShowMessageBox(
                    PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "marginTooHigh"),
                    MessageBoxButton.OK);
                return;
            }
            DialogResult = true;
        }
        private void pageSizes_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                // Selections that are ComboBoxItem objects change nothing.
                if (e.AddedItems[0] is System.Windows.Controls.ComboBoxItem)
                {
                }
                else
                {
                    string name = (string)e.AddedItems[0];
                    // Takes the first preset with that name, so duplicate names always resolve to
                    // the earliest one.
                    foreach (Paper paper in _papers)
                    {
                        if (paper.Name == name)
                        {
                            width.Value = paper.Width;
                            height.Value = paper.Height;
                            if (paper.IsLandscape)
                                landscape.IsChecked = true;
                            else
                                portrait.IsChecked = true;
                            break;
                        }
                    }
                }
            }
        }


        private void width_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int index = -1;
            for (int i = 0; i < _papers.Count; i++)
            {
                Paper paper = _papers[i];
                // Both sides must match within IsClose and orientation is ignored; a match with
                // the third preset (i = 2) selects entry 3.
                if (paper.Width.IsClose(width.Value) && paper.Height.IsClose(height.Value))
                {
                    index = i + 1;
                    break;
                }
            }
            // No preset matches, so entry 0 is selected.
            if (index == -1)
                index = 0;
            paperSizes.SelectedIndex = index;
        }
        private class Paper
        {
            public string Name { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public bool IsLandscape { get; set; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using PelbeTro.Utilities;

namespace PelbeTro.Project
{
    /// <summary>
    /// The sheet a document is printed on: its size in its <see cref="Unit"/> and the zones of
    /// the sheet, each showing one page.
    /// </summary>
    public class Paper
    {
        private int _id;
        private string _unit;
        private Size _size;
        private List<PaperZone> _zones = new List<PaperZone>();

        private Paper(int id, string unit, Size size)
        {
            _id = id;
            _unit = unit;
            _size = size;
        }

        /// <summary>
        /// Returns a new paper of the layout <paramref name="id"/>: 0 is an A4 sheet, in
        /// centimetres, holding one page.
        /// </summary>
        public static Paper Load(int id)
        {
            if (id != 0)
                throw new ArgumentOutOfRangeException("id", id, "Unknown paper.");
            Size size = new Size(21.0, 29.7);
            Paper paper = new Paper(id, "cm", size);
            paper._zones.Add(new PaperZone(new Point(), size));
            return paper;
        }

        /// <summary>
        /// Gets the layout the paper was loaded from.
        /// </summary>
        public int Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Gets the unit of the sizes, e.g. "cm".
        /// </summary>
        public string Unit
        {
            get { return _unit; }
        }

        /// <summary>
        /// Gets or sets the size of the sheet, in <see cref="Unit"/>.
        /// </summary>
        public Size Size
        {
            get { return _size; }
            set { _size = value; }
        }

        /// <summary>
        /// Gets the zones of the sheet.
        /// </summary>
        public List<PaperZone> Zones
        {
            get { return _zones; }
        }

        /// <summary>
        /// Returns the number of device independent units in one <see cref="Unit"/>.
        /// </summary>
        public double GetUnitCoeff()
        {
            return GetUnitCoeff(_unit);
        }

        /// <summary>
        /// Returns the number of device independent units in one <paramref name="unit"/> ("cm",
        /// "mm", "inch" or "in", "pt").
        /// </summary>
        public static double GetUnitCoeff(string unit)
        {
            return PelbeTro.Utilities.Unit.Convert(1.0, (unit == "inch") ? "in" : unit, "idu");
        }
    }

    /// <summary>
    /// A zone of a sheet, where one page is printed.
    /// </summary>
    public class PaperZone
    {
        private Point _offset;
        private PaperZoneElement _element;

        /// <summary>
        /// Creates a zone at <paramref name="offset"/> on the sheet for a page of
        /// <paramref name="size"/>, both in the paper's unit.
        /// </summary>
        public PaperZone(Point offset, Size size)
        {
            _offset = offset;
            _element = new PaperZoneElement();
            _element.Size = size;
        }

        /// <summary>
        /// Gets the top left corner of the zone on the sheet, in the paper's unit.
        /// </summary>
        public Point Offset
        {
            get { return _offset; }
        }

        /// <summary>
        /// Gets the page the zone shows.
        /// </summary>
        public PaperZoneElement Element
        {
            get { return _element; }
        }
    }

    /// <summary>
    /// The page a zone of a sheet shows.
    /// </summary>
    public class PaperZoneElement
    {
        private Size _size;

        /// <summary>
        /// Gets or sets the size of the page, in the paper's unit.
        /// </summary>
        public Size Size
        {
            get { return _size; }
            set { _size = value; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using PelbeTro.Design;

namespace PelbeTro.Project
{
    /// <summary>
    /// An element of a document: the pages shown on one sheet, one per zone of the paper.
    /// </summary>
    public class DocElement
    {
        private List<Entity> _entities = new List<Entity>();

        /// <summary>
        /// Gets the pages of the element, one per zone of the paper.
        /// </summary>
        public List<Entity> Entities
        {
            get { return _entities; }
        }

        /// <summary>
        /// Fills the element with an empty page of <paramref name="sceneType"/> for each zone of
        /// <paramref name="paper"/>.
        /// </summary>
        internal void Create(Paper paper, Type sceneType)
        {
            foreach (PaperZone zone in paper.Zones)
                _entities.Add((Entity)Activator.CreateInstance(sceneType));
            SetSize(paper);
        }

        /// <summary>
        /// Sizes each page to its zone of <paramref name="paper"/>.
        /// </summary>
        internal void SetSize(Paper paper)
        {
            double coeff = paper.GetUnitCoeff();
            for (int i = 0; i < _entities.Count && i < paper.Zones.Count; i++)
            {
                _entities[i].Width = paper.Zones[i].Element.Size.Width * coeff;
                _entities[i].Height = paper.Zones[i].Element.Size.Height * coeff;
            }
        }

        /// <summary>
        /// Writes the pages into a part of their own in <paramref name="package"/>, beside the
        /// document, and the name of that part into <paramref name="element"/>.
        /// </summary>
        public void Save(Package package, XmlElement element)
        {
            int number = 1;
            Uri uri;
            while (package.PartExists(uri = PackUriHelper.CreatePartUri(new Uri("/Pages/Page" + number + ".xml", UriKind.Relative))))
                number++;
            PackagePart part = package.CreatePart(uri, "text/xml", CompressionOption.Maximum);

            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("Page");
            document.AppendChild(root);
            foreach (Entity entity in _entities)
            {
                XmlElement entityElement = document.CreateElement(entity.GetType().Name);
                entity.Save(package, entityElement);
                root.AppendChild(entityElement);
            }
            using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
                document.Save(stream);

            element.SetAttribute("Source", uri.OriginalString);
        }

        /// <summary>
        /// Reads the pages that <see cref="Save"/> wrote, as pages of <paramref name="sceneType"/>
        /// first sized to the zones of <paramref name="paper"/>.
        /// </summary>
        public void Load(Package package, Paper paper, XmlElement element, Type sceneType)
        {
            PackagePart part = package.GetPart(new Uri(element.GetAttribute("Source"), UriKind.Relative));
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
                document.Load(stream);

            _entities.Clear();
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node is XmlElement)
                    _entities.Add((Entity)Activator.CreateInstance(sceneType));
            }
            SetSize(paper);

            int i = 0;
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node is XmlElement)
                    _entities[i++].Load(package, (XmlElement)node);
            }
        }
    }
}

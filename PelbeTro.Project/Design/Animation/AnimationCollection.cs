using System.Collections.ObjectModel;
using System.IO.Packaging;
using System.Xml;
using PelbeTro.Design;

namespace PelbeTro.Project.Design.Animation
{
    /// <summary>
    /// The shots of a page, in the order they play.
    /// </summary>
    public class AnimationCollection : ObservableCollection<Animation>
    {
        /// <summary>
        /// Writes the shots into an "Animations" child of the page's <paramref name="element"/>,
        /// one "Animation" element each.
        /// </summary>
        public void Save(Package package, XmlElement element)
        {
            XmlElement animations = element.OwnerDocument.CreateElement("Animations");
            foreach (Animation animation in this)
            {
                XmlElement animationElement = element.OwnerDocument.CreateElement("Animation");
                animation.Save(package, animationElement);
                animations.AppendChild(animationElement);
            }
            element.AppendChild(animations);
        }

        /// <summary>
        /// Replaces the shots with those <see cref="Save"/> wrote into <paramref name="element"/>,
        /// shots of the entities of <paramref name="container"/>, which must hold them already.
        /// </summary>
        public void Load(Package package, ContainerEntity container, XmlElement element)
        {
            Clear();
            foreach (XmlElement animationElement in element.SelectNodes("Animations/Animation"))
            {
                Animation animation = new Animation(container);
                animation.Load(package, animationElement);
                Add(animation);
            }
        }
    }
}

namespace PelbeTro.Design
{
    /// <summary>
    /// Finds a replacement for a file a document refers to and that is missing. The program
    /// creates one manager, which becomes the <see cref="Singleton"/>.
    /// </summary>
    public class ContentManager
    {
        private static ContentManager s_singleton;

        /// <summary>
        /// Creates the manager and makes it the one documents ask.
        /// </summary>
        public ContentManager()
        {
            s_singleton = this;
        }

        /// <summary>
        /// Gets the manager last created, or null.
        /// </summary>
        public static ContentManager Singleton
        {
            get { return s_singleton; }
        }

        /// <summary>
        /// Returns whether a replacement of <paramref name="originalFile"/> was found, and puts it
        /// in <paramref name="alternativeFile"/>; this base manager finds none.
        /// </summary>
        public virtual bool SelectAlternate(string originalFile, out string alternativeFile)
        {
            alternativeFile = null;
            return false;
        }
    }
}

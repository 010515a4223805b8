using System;
using PelbeTro.Utilities.ResourceManager;

namespace PelbeTro.Photos
{
    /// <summary>
    /// The imaging set-up of the photos: decoded images are kept in the program's resource cache
    /// (<see cref="ResourceManager.Current"/>, within its memory budget) once
    /// <see cref="Startup"/> has run, so photos of the same file, and a photo loaded again, share
    /// one decoding.
    /// </summary>
    public static class LPhoto
    {
        /// <summary>
        /// The width, in pixels, of a thumbnail decoded from the image.
        /// </summary>
        public const int ThumbnailSize = 256;

        private static ResourceManager s_cache;

        /// <summary>
        /// Starts the photo cache on the program's resource manager.
        /// </summary>
        public static void Startup()
        {
            s_cache = ResourceManager.Current;
        }

        /// <summary>
        /// The decoded image cached under <paramref name="key"/>, or null.
        /// </summary>
        public static object GetImage(string key)
        {
            return (s_cache != null) ? s_cache.Get(key) : null;
        }

        /// <summary>
        /// Caches a decoded image of <paramref name="size"/> bytes; one larger than the whole
        /// budget is not kept, as it would push every other image out.
        /// </summary>
        public static void CacheImage(string key, object image, long size)
        {
            if (s_cache != null && size <= s_cache.TotalMemory)
                s_cache.Add(key, image, size);
        }
    }
}

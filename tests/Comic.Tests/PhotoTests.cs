/*
 * Checks that LPhoto caches images in ResourceManager.Current and keeps within its memory budget.
 */
using PelbeTro.Photos;
using PelbeTro.Utilities.ResourceManager;
using Xunit;

namespace Comic.Tests
{
    public class PhotoTests
    {
        [Fact]
        public void LPhoto_Startup_CachesDecodedImagesWithinTheBudget()
        {
            LPhoto.Startup();
            // A budget of 1000 lets the 600 image fit. The budget belongs to the shared manager,
            // so the finally block puts long.MaxValue back.
            ResourceManager.Current.TotalMemory = 1000;
            try
            {
                object small = new object();
                LPhoto.CacheImage("photo:test/small.png", small, 600);
                Assert.Same(small, LPhoto.GetImage("photo:test/small.png"));

                // An image past the whole budget is not kept and pushes nothing out.
                LPhoto.CacheImage("photo:test/large.png", new object(), 1001);
                Assert.Null(LPhoto.GetImage("photo:test/large.png"));
                Assert.Same(small, LPhoto.GetImage("photo:test/small.png"));
            }
            finally
            {
                ResourceManager.Current.TotalMemory = long.MaxValue;
            }
        }
    }
}

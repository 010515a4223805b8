using System;
using System.IO;
using PelbeTro.Comic;
using PelbeTro.Plugin;
using PelbeTro.Plugin.Edition;
using Xunit;

namespace Comic.Tests
{
    /// <summary>
    /// An edit tool plug-in of this test assembly, listed twice in the edit pane's table.
    /// </summary>
    [EditPlugin(Name = "first", ZIndex = 2)]
    [EditPlugin(Name = "second", ZIndex = 1)]
    public class MarkedEditToolPlugin : IEditToolPlugin
    {
    }

    /// <summary>
    /// Implements the interface but carries no attribute: not a listed plug-in.
    /// </summary>
    public class UnmarkedEditToolPlugin : IEditToolPlugin
    {
    }

    public class PluginTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));

        public PluginTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void FindPluginsWithInterface_FindsScannerAndSkipsNonNetDll()
        {
            // A file named .dll that is not a .NET assembly comes first and is skipped.
            File.WriteAllBytes(Path.Combine(_folder, "A.Native.dll"), new byte[] { 0x4D, 0x5A, 0x90, 0x00, 1, 2, 3 });
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Plugins", "TwainScanner.dll"), Path.Combine(_folder, "TwainScanner.dll"));

            Type scanner = PluginStore.FindPluginsWithInterface(typeof(ITwainPlugin), _folder, "*.dll");
            Assert.Equal("TwainScanner", scanner.Name);
            Assert.Null(PluginStore.FindPluginsWithInterface(typeof(IExportPlugin), _folder, "*.dll"));
            Assert.Null(PluginStore.FindPluginsWithInterface(typeof(ITwainPlugin), _folder, "*.exe"));
            Assert.Null(PluginStore.FindPluginsWithInterface(typeof(ITwainPlugin), Path.Combine(_folder, "missing"), "*.dll"));
        }

        [Fact]
        public void FindPlugins_ListsImplementersWithTheirAttributes()
        {
            PluginCollection plugins = PluginStore.FindPlugins(typeof(IEditToolPlugin), typeof(EditPluginAttribute), AppContext.BaseDirectory, "Comic.Tests.dll");

            Assert.Single(plugins);
            object[] attributes = plugins[typeof(MarkedEditToolPlugin)];
            Assert.Equal(2, attributes.Length);
            Assert.All(attributes, delegate(object a) { Assert.IsType<EditPluginAttribute>(a); });
            Assert.Empty(PluginStore.FindPlugins(typeof(IEditToolPlugin), typeof(CreatePluginAttribute), AppContext.BaseDirectory, "Comic.Tests.dll"));
            Assert.Empty(PluginStore.FindPlugins(typeof(IEditToolPlugin), typeof(EditPluginAttribute), _folder, "*.dll"));
        }

        [Fact]
        public void RunPlugin_RunsTheScannerOfThePluginsFolder()
        {
            // The program's Plugins folder beside the entry assembly holds the scanner stand-in.
            string scanned = PluginLoader.RunPlugin(null, typeof(ITwainPlugin)) as string;
            try
            {
                byte[] image = File.ReadAllBytes(scanned);
                Assert.Equal((byte)'B', image[0]);
                Assert.Equal((byte)'M', image[1]);
                Assert.Equal(image.Length, BitConverter.ToInt32(image, 2));
                Assert.Equal(0xFF, image[image.Length - 1]);
            }
            finally
            {
                File.Delete(scanned);
            }

            // No plug-in of that kind, or a call that throws: false.
            Assert.Equal(false, PluginLoader.RunPlugin(null, typeof(IExportPlugin)));
            Assert.Equal(false, PluginLoader.RunPlugin(new object[] { 1 }, typeof(ITwainPlugin)));
        }
    }
}

using System;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Xunit;

namespace VSDP.Tests
{
    /// <summary>
    /// The host, as Visual Studio would be: it loads VSDPPackage once, before any test of the
    /// collection runs, so ServiceProvider.GlobalProvider is set when the project's static state
    /// (PackageUtils.ErrorHandler, OutputWindow's panes) is first used, and the package's options
    /// page, factories, menu commands and event handlers are there. Every test class that reaches
    /// that state joins the collection: [Collection(HostCollection.Name)].
    /// </summary>
    public class HostFixture
    {
        public readonly VsHost.Host Host = new VsHost.Host();

        public HostFixture()
        {
            Host.Load(new Calvenex.VSDP.VSDPPackage());
        }
    }

    [CollectionDefinition(Name)]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
        public const string Name = "Host";
    }

    /// <summary>
    /// The stand-in editor composed once with 004's and 003's exports, as Visual Studio composes
    /// them, for the test classes that open .d files into it.
    /// </summary>
    public static class TestEditor
    {
        public static readonly VsHost.EditorHost Editor = new VsHost.EditorHost(typeof(Calvenex.VSDP.EditorExtensions.VSDPClassificationProvider).Assembly, typeof(global::VSDP.Common.VSDPOptions).Assembly);

        /// <summary>Writes the file into a folder of its own (the parser caches modules by path)
        /// and opens it with the VSDP content type.</summary>
        public static VsHost.EditorDocument Open(string Name, string Text)
        {
            var Folder = Path.Combine(Path.GetTempPath(), "vsdp-editor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var File = Path.Combine(Folder, Name);
            System.IO.File.WriteAllText(File, Text);
            return Editor.Open(File, "VSDP");
        }
    }

    public static class ConsoleOutput
    {
        /// <summary>Runs Action and returns what it printed on the console.</summary>
        public static string Of(Action Action)
        {
            var Saved = Console.Out;
            var Writer = new StringWriter();
            Console.SetOut(Writer);
            try
            {
                Action();
            }
            finally
            {
                Console.SetOut(Saved);
            }
            return Writer.ToString();
        }
    }
}

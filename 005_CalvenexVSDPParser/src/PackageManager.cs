using System;

namespace Calvenex.VSDP.Parser
{
    /// <summary>
    /// Manages packages on a static scale.
    /// </summary>
    public static class PackageManager
    {
        private static Package _Root;

        static PackageManager()
        {
            // The root package has an empty name and no parent. GetPackage maps a blank name to
            // it.
            _Root = new Package("", null);
        }

        /// <summary>
        /// Gets the root package, the one containing all top level packages.
        /// </summary>
        public static Package Root { get { return _Root; } }

        /// <summary>
        /// Gets a package given its qualified name.
        /// </summary>
        /// <param name="QualifiedName">The name of the package to get a reference to.  Must be a fully qualified name.</param>
        /// <returns>A reference to a package if it exists, or null if it does not.</returns>
        public static Package GetPackage(string QualifiedName)
        {
            if (QualifiedName == null)
                return null;

            if (QualifiedName.Trim() == "")
                return _Root;

            // Every dot-separated part must resolve to a Package. Example: "a.b" needs package "b"
            // inside package "a". A module or a missing name returns null.
            string[] Names = QualifiedName.Split('.');
            Package Place = _Root;
            for (int x = 0; x < Names.Length; x++)
            {
                ISymbol Symbol = Place.Symbols.GetSymbol(Names[x]);
                if (Symbol is Package)
                    Place = (Package)Symbol;
                else
                    return null;
            }

            return Place;
        }

        /// <summary>
        /// Appends a module to the static knowledge base.
        /// </summary>
        public static void AppendModule(Module Module)
        {
            string name = Module.GetName();
            // Example: "std.stdio" is placed under package "std". Missing packages along the path
            // are created.
            int lastIndex = name.LastIndexOf('.');
            string packageName;
            // With no dot, packageName is empty, so Split yields no segment and the module goes
            // directly into the root.
            if (lastIndex == -1)
                packageName = "";
            else
            {
                packageName = name.Substring(0, lastIndex);
                name = name.Substring(lastIndex + 1);
            }
            string[] packages = packageName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            Package current = Root;
            for (int i = 0; i < packages.Length; i++)
            {
                Package test = current.Symbols.GetSymbol(packages[i]) as Package;
                if (test == null)
                {
                    test = new Package(packages[i], current);
                    current.Symbols.AddSymbol(test);
                }
                current = test;
            }
            current.Symbols.AddSymbol(Module);
        }
    }
}

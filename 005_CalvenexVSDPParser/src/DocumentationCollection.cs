/*
 * Holds Documentation items that are looked up by their Name, ignoring case under the invariant
 * culture.
 */
using PackageUtils;
using System;

namespace Calvenex.VSDP.Parser {
    [Serializable]
    public class DocumentationCollection : System.Collections.ObjectModel.KeyedCollection<string, Documentation> {

        public DocumentationCollection()
            : base(StringComparer.InvariantCultureIgnoreCase, 0) {
        }

        protected override string GetKeyForItem(Documentation item) {
            return item.Name;
        }
    }
}

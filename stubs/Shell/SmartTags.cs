// Stands in for the smart-tag API that Language.Intellisense 17.x no longer has (SmartTag,
// SmartTagActionSet, ISmartTagAction, SmartTagType): a smart tag is a tag carrying sets of actions
// that the editor offers on the tagged span. Only the members this project uses.
using System.Collections.ObjectModel;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Tagging;

namespace Microsoft.VisualStudio.Language.Intellisense
{
    public enum SmartTagType
    {
        Factoid
    }

    public interface ISmartTagAction
    {
        ReadOnlyCollection<SmartTagActionSet> ActionSets { get; }
        string DisplayText { get; }
        ImageSource Icon { get; }
        bool IsEnabled { get; }
        void Invoke();
    }

    public class SmartTagActionSet
    {
        public SmartTagActionSet(ReadOnlyCollection<ISmartTagAction> Actions)
        {
        }
    }

    public class SmartTag : ITag
    {
        public SmartTag(SmartTagType SmartTagType, ReadOnlyCollection<SmartTagActionSet> ActionSets)
        {
        }
    }
}

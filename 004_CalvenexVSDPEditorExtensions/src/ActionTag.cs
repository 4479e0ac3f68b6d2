/*
 * Wraps a read-only collection of smart tag action sets as a smart tag of the factoid kind.
 */
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Language.Intellisense;

namespace Calvenex.VSDP.EditorExtensions
{   
	public class ActionTag:SmartTag
	{
		public ActionTag(ReadOnlyCollection<SmartTagActionSet> ActionSets) : base(SmartTagType.Factoid, ActionSets)
		{

		}
	}
}

/*
 * This MEF-exported listener attaches registered command filters to editor views of the "VSDP"
 * content type and to project hierarchy nodes. AddFilter registers a filter type once and picks a
 * constructor whose parameters can all be supplied. Each new view (VsTextViewCreated) or node
 * (AddNode) then gets one instance of each registered type whose AllowedTargets cover it, and
 * GetParameterValue fills its arguments from the view, the node and the imported services. Nodes
 * added before the first view is created are queued and built then. Every instance goes into
 * CreatedFilters, which QueryTargetsSupportingCommand and DispatchMessage walk to route commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Collections;
using System.ComponentModel.Composition;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Project;

namespace VSDP.Common
{
	[ContentType("VSDP"), TextViewRole(PredefinedTextViewRoles.Editable)]
	[Export(typeof(IVsTextViewCreationListener))]
	public class DocumentListener : IVsTextViewCreationListener
	{
		/// <summary>
		/// MEF sets these instance properties, but they write into static fields. The static
		/// accessors below therefore return values only after some listener instance has been
		/// composed.
		/// </summary>
		[Import]
		public IVsEditorAdaptersFactoryService AdaptersInstance
		{ get { return _AdaptersBacking; } set { _AdaptersBacking = value; } }
		[Import]
		public ICompletionBroker CompletionBrokerInstance
		{ get { return _CompletionBacking; } set { _CompletionBacking = value; } }
		[Import]
		public ISignatureHelpBroker SignatureBrokerInstance
		{ get { return _SignatureBacking; } set { _SignatureBacking = value; } }
		[Import]
		public SVsServiceProvider ServicesInstance
		{ get { return _ServicesBacking; } set { _ServicesBacking = value; } }

		public static IVsEditorAdaptersFactoryService Adapters { get { return _AdaptersBacking; } }
		public static ICompletionBroker CompletionBroker { get { return _CompletionBacking; } }
		public static ISignatureHelpBroker SignatureBroker { get { return _SignatureBacking; } }
		public static SVsServiceProvider Services { get { return _ServicesBacking; } }
		private static IVsEditorAdaptersFactoryService _AdaptersBacking;
		private static ICompletionBroker _CompletionBacking;
		private static ISignatureHelpBroker _SignatureBacking;
		private static SVsServiceProvider _ServicesBacking;

		/// <summary>
		/// Runs once, on the first view creation. IsInitialized is set before the queue is replayed
		/// so that AddNode builds filters instead of queuing the node again. After this the queue
		/// is never read, so dropping it is harmless.
		/// </summary>
		private static void Initialize()
		{
			IsInitialized = true;
			foreach (HierarchyNode Item in NodesToAdd)
				AddNode(Item);
			NodesToAdd = null;
		}
		/// <summary>
		/// Adds a filter to every view + node created from now on. <para />
		/// </summary>
		/// <typeparam name="T">The type to add as a filter for every file text view + node created.</typeparam>
		/// <returns>False if a filter of the specified type already exists and True </returns>
		public static bool AddFilter<T>() where T : IVSDPCommandTarget
		{
			Type Type = typeof(T);
			// Registration is per type: a second AddFilter for the same T returns false and
			// changes nothing. Only views and nodes created afterwards get an instance.
			if (Filters.Any(c => c.FilterType == Type))
				return false;

			// Get constructor with the greatest amount of arguments
			ConstructorInfo Constructor = GetConstructor<T>();
			// GetConstructor returns null when no constructor has every parameter accepted by
			// IsParameterValid.
			if (Constructor == null)
				throw new ArgumentException("The specified type (" + typeof(T).FullName + ") did not contain a valid constructor.", "T");

			SavedFilter NewFilter = new SavedFilter(Type, Constructor);
			Filters.Add(NewFilter);
			return true;
		}

		/// <summary>
		/// Only the registration is removed. Instances already in CreatedFilters stay there and
		/// still receive dispatched commands. AddFilter prevents duplicates, so stopping at the
		/// first match removes the only entry.
		/// </summary>
		public static bool RemoveFilter<T>() where T : IVSDPCommandTarget
		{
			Type Type = typeof(T);

			for (int i = 0; i < Filters.Count; ++i)
				if (Filters[i].FilterType == Type)
				{
					Filters.RemoveAt(i);
					return true;
				}

			return false;
		}

		/// <summary>
		/// Calls Exec on every target that QueryTargetsSupportingCommand yields, and returns true
		/// if at least one returned S_OK. It returns false when no target qualified. Exec runs
		/// between lazy yields, so each call happens before the next target is tested.
		/// </summary>
		public static bool DispatchMessage(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, FilterTarget SendType, bool OneOfEachType = false, HierarchyNode Parent = null)
		{
			bool Success = false;

			foreach (IVSDPCommandTarget Target in QueryTargetsSupportingCommand(pguidCmdGroup, nCmdID, SendType, OneOfEachType, Parent))
			{
				int Result = Target.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
				if (Result == VSConstants.S_OK)
					Success = true;
			}

			return Success;
		}

		/// <summary>
		/// Each check accepts the class itself or a subclass, and the first match wins. Any other
		/// node type throws, which makes AddNode fail for it.
		/// </summary>
		private static FilterTarget GetTypeOfNode(HierarchyNode Node)
		{
			Type Type = Node.GetType();
			if (Type.IsSubclassOf(typeof(ProjectNode)) || Type == typeof(ProjectNode))
				return FilterTarget.Project;
			if (Type.IsSubclassOf(typeof(FileNode)) || Type == typeof(FileNode))
				return FilterTarget.FileNode;
			if (Type.IsSubclassOf(typeof(FolderNode)) || Type == typeof(FolderNode))
				return FilterTarget.Folder;
			
			// Throw
			throw new ArgumentException("Unable to guess FilterTarget for type " + Type.FullName + ".");
		}
		public void VsTextViewCreated(IVsTextView textViewAdapter)
		{
			if (!IsInitialized)
				Initialize();

			foreach (SavedFilter Filter in Filters)
			{
				// Grab the information we need about the filter
				IVSDPCommandTarget FilterInstance = (IVSDPCommandTarget)FormatterServices.GetUninitializedObject(Filter.FilterType);
				if (!FilterInstance.AllowedTargets.HasFlag(FilterTarget.FileTextView))
					continue;

				// Setup constructor
				ConstructorInfo FilterConstructor = Filter.Constructor;
				ParameterInfo[] Parameters = FilterConstructor.GetParameters();
				object[] ParameterValues = new object[Parameters.Length];
				for (int i = 0; i < Parameters.Length; ++i)
					ParameterValues[i] = GetParameterValue(Parameters[i].ParameterType, textViewAdapter, null);

				// Create filter
				IVSDPCommandTarget Target = (IVSDPCommandTarget)FilterConstructor.Invoke(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ParameterValues, null);
				CreatedFilters.AddLast(Target);
				// The filter leaves the list when its view closes.
				Adapters.GetWpfTextView(textViewAdapter).Closed += (sender, e) => CreatedFilters.Remove(Target);

				// Link it properly
				IOleCommandTarget NewNext;
				// AddCommandFilter puts the filter at the head of the view's command chain and
				// hands back the previous target. That target becomes Next, so commands the filter
				// does not accept fall through. On failure Next stays unset.
				if (ErrorHandler.Succeeded(textViewAdapter.AddCommandFilter((IOleCommandTarget)Target, out NewNext)))
					Target.Next = NewNext;
			}
		}
		public static void AddNode(HierarchyNode Node)
		{
			// The node is only queued until the first view creation triggers Initialize.
			if (!IsInitialized)
			{ NodesToAdd.Add(Node); return; }

			foreach (SavedFilter Filter in Filters)
			{
				// Grab the information we need about the filter
				FilterTarget TargetTypeOfNode = GetTypeOfNode(Node);
				IVSDPCommandTarget FilterInstance = (IVSDPCommandTarget)FormatterServices.GetUninitializedObject(Filter.FilterType);
				if (!FilterInstance.AllowedTargets.HasFlag(TargetTypeOfNode))
					continue;

				// Setup constructor
				ConstructorInfo FilterConstructor = Filter.Constructor;
				ParameterInfo[] Parameters = FilterConstructor.GetParameters();
				object[] ParameterValues = new object[Parameters.Length];
				for (int i = 0; i < Parameters.Length; ++i)
					ParameterValues[i] = GetParameterValue(Parameters[i].ParameterType, null, Node);

				// Create filter
				IVSDPCommandTarget Target = (IVSDPCommandTarget)FilterConstructor.Invoke(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ParameterValues, null);
				// Owner lets QueryTargetsSupportingCommand restrict results to one node's filters.
				// View filters are not given an Owner here.
				Target.Owner = Node;
				CreatedFilters.AddLast(Target);
			}
		}

		/// <summary>
		/// Lazily walks CreatedFilters in creation order. It skips targets that share no flag with
		/// SendType, repeats of a type when OneOfEachType is set, and targets whose Owner is not
		/// Node when a node is given.
		/// </summary>
		public static IEnumerable<IVSDPCommandTarget> QueryTargetsSupportingCommand(Guid pguidCmdGroup, uint nCmdID, FilterTarget SendType, bool OneOfEachType = false, HierarchyNode Node = null)
		{
			HashSet<Type> ContainedTypes = OneOfEachType ? new HashSet<Type>() : null;

			for (LinkedListNode<IVSDPCommandTarget> Iter = CreatedFilters.First; Iter != null; Iter = Iter.Next)
			{
				IVSDPCommandTarget Target = Iter.Value;
				// Check allowed target type
				if ((Target.AllowedTargets & SendType) == 0)
					continue;
				// Only return one instance of each type if requested
				if (ContainedTypes != null && ContainedTypes.Contains(Target.GetType()))
					continue;
				// Check node
				if (Node != null && Target.Owner != Node)
					continue;
				if (ContainedTypes != null)
					ContainedTypes.Add(Target.GetType());

				// Check support
				OLECMD[] Support = { new OLECMD() { cmdID = nCmdID } };
				Target.QueryStatus(ref pguidCmdGroup, 1, Support, IntPtr.Zero);
				if (Support[0].cmdf != (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED))
					continue;

				yield return Target;
			}
		}
		

		/// <summary>
		/// Returns the valid constructor with the most parameters. On a tie, the later one in
		/// GetConstructors order wins, because only a strictly larger count is kept. Example: with
		/// (), (ITextView) and (ITextView, string), the last is rejected for its string parameter,
		/// so (ITextView) is returned.
		/// </summary>
		private static ConstructorInfo GetConstructor<T>()
		{
			Type Type = typeof(T);
			ConstructorInfo MostParams = null;

			foreach (ConstructorInfo Constructor in Type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
			{
				ParameterInfo[] Params = Constructor.GetParameters();
				// Check param count
				if (MostParams != null && MostParams.GetParameters().Length > Params.Length)
					continue;

				// Check params validity
				bool Valid = true;
				foreach (ParameterInfo Param in Params)
					if (!IsParameterValid(Param))
					{
						Valid = false;
						break;
					}

				if (Valid)
					MostParams = Constructor;
			}

			return MostParams;
		}

		/// <summary>
		/// The first test accepts a parameter whose type is a listed type or derives from one, as
		/// IWpfTextView does from ITextView. The second accepts a class that a listed class derives
		/// from.
		/// </summary>
		private static bool IsParameterValid(ParameterInfo Parameter)
		{
			foreach (Type Type in ValidConstructorTypes)
				if (Type.IsAssignableFrom(Parameter.ParameterType) || Type.IsSubclassOf(Parameter.ParameterType))
					return true;

			return false;
		}

		/// <summary>
		/// The first matching rule decides. View types are checked first, then the node, then the
		/// services. When a node is given, a node parameter gets it only if the node's runtime type
		/// fits the parameter. Without a node, any HierarchyNode-typed parameter gets null.
		/// </summary>
		private static object GetParameterValue(Type ParameterType, IVsTextView textViewAdapter, HierarchyNode Parent)
		{
			if (typeof(IVsTextView).IsAssignableFrom(ParameterType))
				return textViewAdapter;

			// With no view (node filters), these parameters get null.
			if (typeof(IWpfTextView).IsAssignableFrom(ParameterType) || typeof(ITextView).IsAssignableFrom(ParameterType))
			{
				if (textViewAdapter != null)
					return Adapters.GetWpfTextView(textViewAdapter);
				else
					return null;
			}

			if (Parent != null && ParameterType.IsAssignableFrom(Parent.GetType()))
				return Parent;
			if (Parent == null && typeof(HierarchyNode).IsAssignableFrom(ParameterType))
				return null;

			// The match is on the runtime type, so SVsServiceProvider and OLE IServiceProvider
			// parameters both receive the same object.
			if (ParameterType.IsAssignableFrom(Services.GetType()))
				return Services;
			if (typeof(IVsEditorAdaptersFactoryService).IsAssignableFrom(ParameterType))
				return Adapters;
			if (typeof(ICompletionBroker).IsAssignableFrom(ParameterType))
				return CompletionBroker;
			if (typeof(ISignatureHelpBroker).IsAssignableFrom(ParameterType))
				return SignatureBroker;

			// Reached when no rule matched. After the message box, the exception leaves
			// VsTextViewCreated or AddNode, so the remaining filters for that view or node are not
			// created.
			VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, "Unable to get value for parameter of type " + ParameterType.FullName + ".", 
				"Error!", OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
			throw new ArgumentException("Unknown parameter type.", "ParameterType");
		}

		/// <summary>
		/// Stores the constructor chosen once in AddFilter, so each view or node reuses it instead
		/// of searching again.
		/// </summary>
		private class SavedFilter
		{
			internal SavedFilter(Type FilterType, ConstructorInfo Constructor) { this.FilterType = FilterType; this.Constructor = Constructor; }

			internal readonly Type FilterType;
			internal readonly ConstructorInfo Constructor;
		}

		private static bool IsInitialized = false;
		private static List<HierarchyNode> NodesToAdd = new List<HierarchyNode>();
		/// <summary>
		/// List order is the order in which filters are created for each view or node.
		/// </summary>
		private static List<SavedFilter> Filters = new List<SavedFilter>();
		/// <summary>
		/// Filters created for a view are removed when it closes; those created for a node stay.
		/// </summary>
		private static LinkedList<IVSDPCommandTarget> CreatedFilters = new LinkedList<IVSDPCommandTarget>();
		/// <summary>
		/// The list of allowed types for constructors of IVSDPCommandTarget. Parameters must either be directly assignable to targets in this list, or derive from those targets. An example of this is IWpfTextView, which is assignable to ITextView.
		/// </summary>
		public static readonly List<Type> ValidConstructorTypes = new List<Type>(new Type[] {
			typeof(IVsTextView),
			typeof(IWpfTextView),
			typeof(ITextView),
			typeof(HierarchyNode),

			typeof(SVsServiceProvider),
			typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider),
			typeof(IVsEditorAdaptersFactoryService),
			typeof(ICompletionBroker),
			typeof(ISignatureHelpBroker)
		});
	}
}

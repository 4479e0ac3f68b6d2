/*
 * Tests the package's shared pieces: VSDPOptions with its change event and wrappers, the
 * VSDPCommandTarget filter chain, DocumentListener's per-node filters, the flag helpers and
 * VSDPCommand equality. Small nested classes supply what these tests need. GoToFilter handles only
 * Go To Definition and counts the calls, NextTarget records what a filter passes on, and Project
 * and SourceFile give file nodes without loading a project. Options and listener state are static,
 * so tests put back what they change, and the class sits in the host's collection so that its
 * tests do not run in parallel with the build tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;
using VSDP.Common;
using Xunit;

namespace VSDP.Tests
{
    [Collection(HostCollection.Name)]
    public class CommonTests
    {
        /// <summary>
        /// Used only for its host, to open a document and read the options store.
        /// </summary>
        private readonly HostFixture Fixture;

        public CommonTests(HostFixture Fixture)
        {
            this.Fixture = Fixture;
        }

        /// <summary>
        /// Two command sets: the same command ID in each is a different command, which the filter
        /// tests rely on.
        /// </summary>
        private static readonly Guid Std97 = VSConstants.CMDSETID.StandardCommandSet97_guid;
        private static readonly Guid Std2K = VSConstants.CMDSETID.StandardCommandSet2K_guid;

        /// <summary>Handles Go To Definition for file nodes; counts what it handled.</summary>
        private class GoToFilter : VSDPCommandTarget
        {
            /// <summary>
            /// The node the filter was made for, compared by the listener test with the filter's
            /// Owner.
            /// </summary>
            public readonly FileNode Node;
            public int Handled;

            public GoToFilter(FileNode Node)
            {
                this.Node = Node;
            }

            protected override int HandleCommand(VSDPCommand Command, uint CommandOptions, IntPtr Input, IntPtr Output)
            {
                // Counts and claims every command that reaches it; the base class passes only
                // accepted commands here.
                Handled++;
                return VSConstants.S_OK;
            }

            protected override VSDPCommand[] AcceptedCommands()
            {
                // Only Go To Definition of the Std97 set; the same ID in Std2K is a different
                // command.
                return new VSDPCommand[] { VSConstants.VSStd97CmdID.GotoDefn };
            }

            protected override FilterTarget AllowedTargets
            {
                get { return FilterTarget.FileNode; }
            }
        }

        /// <summary>The next target in a chain: records what reaches it.</summary>
        private class NextTarget : IOleCommandTarget
        {
            /// <summary>
            /// IDs in arrival order, from both QueryStatus and Exec, so the test can count what was
            /// passed on.
            /// </summary>
            public readonly List<uint> Reached = new List<uint>();

            public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
            {
                // Only the first command of the array is recorded.
                Reached.Add(prgCmds[0].cmdID);
                return VSConstants.S_OK;
            }

            public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
            {
                Reached.Add(nCmdID);
                return VSConstants.S_OK;
            }
        }

        private class NoValidConstructorFilter : GoToFilter
        {
            /// <summary>
            /// Its only constructor takes a string rather than a node, which AddFilter refuses.
            /// </summary>
            public NoValidConstructorFilter(string Name) : base(null)
            {
            }
        }

        private class Project : ProjectNode
        {
            /// <summary>
            /// Guid.Empty is enough, since this node only serves as the parent of SourceFile.
            /// </summary>
            public override Guid ProjectGuid { get { return Guid.Empty; } }
        }

        private class SourceFile : FileNode
        {
            /// <summary>
            /// One root shared by all instances, so making file nodes needs no loaded project.
            /// </summary>
            private static readonly Project Root = new Project();

            public SourceFile() : base(Root, null)
            {
            }
        }

        // Options

        [Fact]
        public void EachOptionSetterRaisesOptionChangedOncePerRealChange()
        {
            var Options = new VSDPOptions();
            var Raised = new List<string>();
            VSDPOptionChangedCallback Record = (Name, Old, New) => Raised.Add(Name);
            VSDPOptions.OptionChanged += Record;
            try
            {
                // Only the writable properties VSDPOptions declares itself, not inherited ones.
                foreach (PropertyInfo Property in typeof(VSDPOptions).GetProperties().Where(p => p.DeclaringType == typeof(VSDPOptions) && p.CanWrite))
                {
                    object Old = Property.GetValue(Options);
                    // A value of the same type that differs from Old, made by Other.
                    object New = Other(Property.PropertyType, Old);
                    Raised.Clear();
                    Property.SetValue(Options, New);
                    // Exactly one event per change, carrying the property's name.
                    Assert.Equal(new[] { Property.Name }, Raised);
                    Assert.Equal(New, Property.GetValue(Options));

                    // Arrays and lists are compared by reference, so only values are checked for
                    // being set again unchanged.
                    if (Property.PropertyType.IsValueType || Property.PropertyType == typeof(string))
                    {
                        Raised.Clear();
                        Property.SetValue(Options, New);
                        Assert.Empty(Raised);
                    }

                    // The event is shared, so every wrapper followed the change: set it back.
                    Property.SetValue(Options, Old);
                }
            }
            finally
            {
                // Unhooked in any case, because the event is static and would otherwise keep
                // recording into Raised in later tests.
                VSDPOptions.OptionChanged -= Record;
            }
        }

        /// <summary>
        /// Returns a value of Type that differs from Value: a flipped bool, an int plus one (120
        /// gives 121), an extended string, the next enum member, or else a new instance.
        /// </summary>
        private static object Other(Type Type, object Value)
        {
            if (Type == typeof(bool))
                return !(bool)Value;
            if (Type == typeof(int))
                return (int)Value + 1;
            if (Type == typeof(string))
                return Value + "Foundation";
            if (Type.IsEnum)
            {
                var Values = Enum.GetValues(Type);
                // The next member wraps round: with three members and Value the last, (2 + 1) % 3
                // = 0 picks the first.
                return Values.GetValue((Array.IndexOf(Values, Value) + 1) % Values.Length);
            }
            // Array types get the length 0, and other types their parameterless constructor, so a
            // property of a type without one throws here.
            return Activator.CreateInstance(Type, Type.IsArray ? new object[] { 0 } : new object[0]);
        }

        [Fact]
        public void OptionWrapperStartsAtTheOptionsPageValueAndFollowsChanges()
        {
            var Options = new VSDPOptions();
            var Wrapper = VSDPOptions.CreateWrapper("NavigationBarHeight", 120);
            // The wrapper's starting value is compared with the options store's, not with the 120
            // passed to CreateWrapper.
            Assert.Equal(Fixture.Host.DTE.get_Properties("VSDP", "VSDP").Item("NavigationBarHeight").Value, Wrapper.Value);

            // A change through any VSDPOptions instance reaches the wrapper, since the change
            // event is static.
            Options.NavigationBarHeight = 300;
            Assert.Equal(300, (int)Wrapper);
        }

        // Command filters

        [Fact]
        public void CommandTargetHandlesItsCommandsAndPassesTheRestToNext()
        {
            var Next = new NextTarget();
            // A null node is enough here, because this filter is called directly rather than made
            // by DocumentListener.
            var Filter = new GoToFilter(null) { Next = Next };
            Guid Group = Std97;

            Assert.Equal(VSConstants.S_OK, Filter.Exec(ref Group, (uint)VSConstants.VSStd97CmdID.GotoDefn, 0, IntPtr.Zero, IntPtr.Zero));
            Group = Std2K;
            Filter.Exec(ref Group, (uint)VSConstants.VSStd97CmdID.GotoDefn, 0, IntPtr.Zero, IntPtr.Zero);
            // The Std97 call was handled; the same ID from Std2K is not accepted, goes to Next,
            // and leaves Handled at 1.
            Assert.Equal(1, Filter.Handled);
            Assert.Equal(new[] { (uint)VSConstants.VSStd97CmdID.GotoDefn }, Next.Reached);

            Group = Std97;
            var Commands = new[] { new OLECMD { cmdID = (uint)VSConstants.VSStd97CmdID.GotoDefn }, new OLECMD { cmdID = (uint)VSConstants.VSStd97CmdID.AddClass } };
            Assert.Equal(VSConstants.S_OK, Filter.QueryStatus(ref Group, 2, Commands, IntPtr.Zero));
            Assert.Equal((uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED), Commands[0].cmdf);
            // With two commands the filter answers both itself and leaves the unaccepted one's
            // flags at 0; only the single-command query below reaches Next, bringing the count to
            // 2.
            Assert.Equal(0u, Commands[1].cmdf);
            Filter.QueryStatus(ref Group, 1, new[] { Commands[1] }, IntPtr.Zero);
            Assert.Equal(2, Next.Reached.Count);

            // The last filter of a chain says it does not support what it does not handle.
            Filter.Next = null;
            Assert.Equal((int)Constants.OLECMDERR_E_NOTSUPPORTED, Filter.Exec(ref Group, (uint)VSConstants.VSStd97CmdID.AddClass, 0, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal((int)Constants.OLECMDERR_E_NOTSUPPORTED, Filter.QueryStatus(ref Group, 1, new[] { Commands[1] }, IntPtr.Zero));
        }

        [Fact]
        public void DocumentListenerQueuesNodesUntilTheFirstViewAndDispatchesToTheirFilters()
        {
            // Two file nodes under the shared root: one added before any view, one after.
            var Node = new SourceFile();
            var Second = new SourceFile();
            Guid Group = Std97;
            uint GotoDefn = (uint)VSConstants.VSStd97CmdID.GotoDefn;

            // AddFilter reports whether the filter type was new; the second call is a duplicate
            // and returns false.
            Assert.True(DocumentListener.AddFilter<GoToFilter>());
            Assert.False(DocumentListener.AddFilter<GoToFilter>());
            DocumentListener.AddNode(Node);

            // A node added before the first view waits for it; the first D source opened in the
            // host sets the listener up (if no test has opened one before), and a node added later
            // gets its filters at once. This filter is for nodes only, so the view is not asked for
            // anything.
            string Source = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CommonTestsView.d");
            // Written to the temp folder so that the host opens a real D file.
            System.IO.File.WriteAllText(Source, "module CommonTestsView;\n");
            Assert.NotNull(Fixture.Host.OpenDocument(Source));
            DocumentListener.AddNode(Second);
            // Dispatched with Node as parent, so only Node's filter handles it, which is why
            // Handled reads 1 for Node and 0 for Second.
            Assert.True(DocumentListener.DispatchMessage(ref Group, GotoDefn, 0, IntPtr.Zero, IntPtr.Zero, FilterTarget.FileNode, Parent: Node));
            // The filters created for the listener's nodes that accept Go To Definition, in the
            // order their nodes were added.
            var Created = DocumentListener.QueryTargetsSupportingCommand(Group, GotoDefn, FilterTarget.FileNode).OfType<GoToFilter>().ToList();
            Assert.Equal(new HierarchyNode[] { Node, Second }, Created.Select(f => f.Owner));
            Assert.Equal(new HierarchyNode[] { Node, Second }, Created.Select(f => f.Node));
            Assert.Equal(new[] { 1, 0 }, Created.Select(f => f.Handled));
            // The filter targets file nodes only, so the same command sent to project targets is
            // not handled.
            Assert.False(DocumentListener.DispatchMessage(ref Group, GotoDefn, 0, IntPtr.Zero, IntPtr.Zero, FilterTarget.Project, Parent: Node));
            Assert.True(DocumentListener.RemoveFilter<GoToFilter>());
        }

        [Fact]
        public void FilterWithoutValidConstructorIsRefused()
        {
            // AddFilter checks the filter type's constructor before making any filter, and throws
            // for one it cannot use.
            Assert.Throws<ArgumentException>(() => DocumentListener.AddFilter<NoValidConstructorFilter>());
        }

        [Fact]
        public void FlagHelpersWorkOnAnIntBasedFlagsEnum()
        {
            FilterTarget Targets = FilterTarget.Project | FilterTarget.FileNode;

            Assert.True(Targets.ContainsFlag(FilterTarget.FileNode));
            Assert.False(Targets.ContainsFlag(FilterTarget.Folder));
            Assert.Equal(FilterTarget.Project, Targets.RemoveFlag(FilterTarget.FileNode));
            // GetSetFlags yields each set flag on its own, here Project and then FileNode.
            Assert.Equal(new[] { FilterTarget.Project, FilterTarget.FileNode }, Targets.GetSetFlags<FilterTarget>().ToArray());
        }

        [Fact]
        public void CommandsOfDifferentSetsDiffer()
        {
            // Converted implicitly from a Std97 command ID, so its group is Std97.
            VSDPCommand GotoDefn = VSConstants.VSStd97CmdID.GotoDefn;

            Assert.True(GotoDefn == VSConstants.VSStd97CmdID.GotoDefn);
            // The same ID under Std2K compares unequal, because group and ID both count.
            Assert.False(GotoDefn == new VSDPCommand(Std2K, (uint)VSConstants.VSStd97CmdID.GotoDefn));
            Assert.True(GotoDefn.Equals(new VSDPCommand(Std97, (uint)VSConstants.VSStd97CmdID.GotoDefn)));
        }
    }
}

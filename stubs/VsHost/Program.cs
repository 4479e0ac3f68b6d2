// Stand-in for Visual Studio itself: its start and its user. It loads VSDPPackage as Visual Studio
// does, when first needed (creates it and sites it with the host, which runs its Initialize), says
// what the package registered, and runs commands, each the way a user reaches that job in Visual Studio: given as
// arguments (one command each), else read from standard input (one a line). "help" lists them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace VsHost
{
    public static class Program
    {
        private const string Help = @"Commands (paths are files of this machine; lines and columns count from 1):
  open FILE                 open a .vsdproj (into the solution) or a source file (in its editor)
  new-project DIR NAME      File > New > Project from the D project template, in DIR/NAME
  nodes                     list the solution's projects and their nodes
  add-file FILE [FOLDER]    Add > Existing Item to the first project (into its FOLDER)
  new-item TEMPLATE NAME [FOLDER]  Add > New Item from the D item template (e.g. Module.d)
  add-folder FOLDER         Add > New Folder to the first project
  save                      save the projects
  build|rebuild|clean [CONFIG]  build the solution's projects (Debug when no CONFIG)
  add-reference FILE [PROJECT]  Add Reference > Projects: the first project (or PROJECT) references FILE's
  property NAME VALUE [CONFIG] [PROJECT]  set a property on the first project's (or PROJECT's) property page
  debug [CONFIG] [PROJECT]  Start Debugging the first project (or PROJECT) in CONFIG (Debug when none)
  commands                  list the package's menu commands
  command NAME              run a menu command (e.g. QuickCommand, ImportVisualD)
  options                   show Tools > Options > VSDP
  set OPTION VALUE          set an option
  add OPTION Prop=Value;... add an entry to a list option (e.g. PreBuildCommands)
  activate FILE             switch to an open document
  caret LINE COL            move the caret of the active document
  type TEXT                 type at the caret (\n: Enter, \b: Backspace)
  show                      what the editor parts give for the active document
  hover LINE COL            rest the mouse over a position of the active document: its quick info
  signature                 Edit > IntelliSense > Parameter Info: signature help at the caret
  text                      the active document's text
  errors                    show the error list
  output [PANE]             show the output panes (or one)
  quit";

        public static int Main(string[] args)
        {
            var Host = new Host();
            bool Failed = false;
            IEnumerable<string> Commands = args.Length > 0 ? args : ReadLines(Console.In);
            foreach (var Line in Commands)
            {
                if (String.IsNullOrWhiteSpace(Line))
                    continue;
                if (Line.Trim() == "quit")
                    break;
                Console.WriteLine("> " + Line);
                try
                {
                    // The package has no auto-load: it loads on the first command that needs it, so
                    // a solution named before (new-solution) is there when it initializes.
                    if (Host.Packages.Count == 0 && Split(Line)[0] != "new-solution" && Split(Line)[0] != "help")
                        Start(Host);
                    Run(Host, Line.Trim());
                }
                catch (Exception Error)
                {
                    Failed = true;
                    Console.WriteLine("error: " + Error.GetType().Name + ": " + Error.Message);
                }
            }
            return Failed ? 1 : 0;
        }

        private static IEnumerable<string> ReadLines(TextReader Reader)
        {
            string Line;
            while ((Line = Reader.ReadLine()) != null)
                yield return Line;
        }

        /// <summary>Visual Studio's load of the package: it is created and sited; then what it registered.</summary>
        public static void Start(Host Host)
        {
            Host.Load(new Calvenex.VSDP.VSDPPackage());
            Console.WriteLine("Loaded VSDPPackage.");
            foreach (var Factory in Host.Registry.ProjectFactories)
                Console.WriteLine("Project factory " + Factory.Key.ToString("B") + ": " + Factory.Value.GetType().Name);
            foreach (var Factory in Host.Registry.EditorFactories)
                Console.WriteLine("Editor factory " + Factory.Key.ToString("B") + ": " + Factory.Value.GetType().Name + " for "
                    + String.Join(", ", Host.Packages.SelectMany(p => p.GetType().GetCustomAttributes(typeof(ProvideEditorExtensionAttribute), true).Cast<ProvideEditorExtensionAttribute>())
                        .Where(r => r.FactoryType.GUID == Factory.Key).Select(r => r.Extension)));
            PrintCommands(Host);
            Console.WriteLine("DTE events hooked: OnBuildBegin " + Host.DTE.BuildEvents.BeginHandlers + ", OnBuildDone " + Host.DTE.BuildEvents.DoneHandlers
                + ", WindowActivated " + Host.DTE.WindowEvents.ActivatedHandlers);
        }

        private static void PrintCommands(Host Host)
        {
            foreach (var Button in Host.MenuButtons)
                Console.WriteLine("Menu command " + Button.Item1 + " (" + Button.Item2 + ") " + Button.Item3.Guid.ToString("B") + " " + Button.Item3.ID + ": "
                    + (Host.MenuCommands.FindCommand(Button.Item3) != null ? "registered" : "not registered"));
        }

        private static string[] Split(string Line)
        {
            return Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The rest of the line after the first Count words.</summary>
        private static string Rest(string Line, int Count)
        {
            string Rest = Line;
            for (int i = 0; i < Count; i++)
            {
                Rest = Rest.TrimStart();
                int Space = Rest.IndexOf(' ');
                Rest = Space < 0 ? "" : Rest.Substring(Space + 1);
            }
            return Rest.Trim();
        }

        public static void Run(Host Host, string Line)
        {
            var Words = Split(Line);
            switch (Words[0])
            {
                case "help":
                    Console.WriteLine(Help);
                    Console.WriteLine(HostDialogs.Help);
                    break;
                case "open":
                    Open(Host, Rest(Line, 1));
                    break;
                case "new-project":
                    PrintNodes(Host.NewProject(".vsdproj", Words[1], Words[2]));
                    break;
                case "nodes":
                    foreach (EnvDTE.Project Project in Host.DTE.Solution.Projects)
                        PrintNodes(Project);
                    break;
                case "add-file":
                    AddItem(Host, VSADDITEMOPERATION.VSADDITEMOP_OPENFILE, Path.GetFileName(Words[1]), Path.GetFullPath(Words[1]), Words.Length > 2 ? Words[2] : null);
                    break;
                case "new-item":
                    AddItem(Host, VSADDITEMOPERATION.VSADDITEMOP_CLONEFILE, Words[2], Host.ItemTemplate(Words[1]), Words.Length > 3 ? Words[3] : null);
                    break;
                case "add-folder":
                    ((Microsoft.VisualStudio.Project.ProjectNode)HostProjectCommands.FindProject(Host, null)).CreateFolderNodes(Words[1]);
                    PrintNodes((EnvDTE.Project)Host.DTE.Solution.Projects.Item(1));
                    break;
                case "save":
                    foreach (var Project in Host.Projects.OfType<Microsoft.VisualStudio.Project.ProjectNode>())
                    {
                        Project.Save();
                        Console.WriteLine("Saved " + Project.ProjectFile);
                    }
                    break;
                case "build":
                case "rebuild":
                case "clean":
                    var Action = Words[0] == "build" ? EnvDTE.vsBuildAction.vsBuildActionBuild : Words[0] == "rebuild" ? EnvDTE.vsBuildAction.vsBuildActionRebuildAll : EnvDTE.vsBuildAction.vsBuildActionClean;
                    // Visual Studio builds the active solution configuration. Here the
                    // configuration is the second word, or Debug when it is missing, so "build
                    // Release" builds Release and a plain "build" always builds Debug.
                    Console.WriteLine(Words[0] + (Host.Build(Action, Words.Length > 1 ? Words[1] : "Debug") ? " succeeded" : " failed"));
                    break;
                case "add-reference":
                    HostProjectCommands.AddReference(Host, Words[1], Words.Length > 2 ? Words[2] : null);
                    break;
                case "property":
                    HostProjectCommands.SetProperty(Host, Words[1], Words[2], Words.Length > 3 ? Words[3] : null, Words.Length > 4 ? Words[4] : null);
                    break;
                case "debug":
                    // As with build, the configuration comes from the line, with Debug when none
                    // is given, rather than from Visual Studio's active configuration.
                    Console.WriteLine("debug " + (HostProjectCommands.DebugLaunch(Host, Words.Length > 1 ? Words[1] : "Debug", Words.Length > 2 ? Words[2] : null) ? "launched" : "not launched"));
                    break;
                case "commands":
                    PrintCommands(Host);
                    break;
                case "command":
                    RunCommand(Host, Words[1]);
                    break;
                case "options":
                    foreach (var Registration in Host.OptionPageRegistrations)
                        foreach (EnvDTE.Property Property in Host.DTE.get_Properties(Registration.CategoryName, Registration.PageName))
                            // The page's settings are what its property grid shows (browsable ones).
                            if (TypeDescriptor.GetProperties(Registration.PageType)[Property.Name].IsBrowsable)
                                Console.WriteLine(Registration.CategoryName + " > " + Registration.PageName + " > " + Property.Name + " = " + Show(Property.Value));
                    break;
                case "set":
                    SetOption(Host, Words[1], Rest(Line, 2));
                    break;
                case "add":
                    AddToOption(Host, Words[1], Rest(Line, 2));
                    break;
                case "activate":
                    var Frame = Host.Documents.Frames[Path.GetFullPath(Rest(Line, 1))];
                    Frame.Show();
                    Console.WriteLine("Active document: " + Host.DTE.ActiveDocument.FullName);
                    break;
                case "caret":
                    ErrorHandler.ThrowOnFailure(ActiveView(Host).SetCaretPos(Int32.Parse(Words[1]) - 1, Int32.Parse(Words[2]) - 1));
                    PrintCaret(Host);
                    break;
                case "type":
                    Type(Host, Rest(Line, 1));
                    PrintCaret(Host);
                    break;
                case "show":
                    PrintParts(ActiveView(Host).Lines.Document);
                    break;
                case "hover":
                    Hover(Host, Int32.Parse(Words[1]) - 1, Int32.Parse(Words[2]) - 1);
                    break;
                case "signature":
                    PrintSignatures(Host);
                    break;
                case "text":
                    Console.Write(ActiveView(Host).Lines.Document.Buffer.CurrentSnapshot.GetText());
                    Console.WriteLine();
                    break;
                case "errors":
                    ((HostErrorList)Host.GetService(typeof(IErrorListWindow))).ShowAll();
                    break;
                case "output":
                    foreach (var Pane in ((HostOutputWindow)Host.GetService(typeof(SVsOutputWindow))).AllPanes.Where(p => Words.Length < 2 || p.PaneName == Rest(Line, 1)))
                    {
                        Console.WriteLine("--- " + Pane.PaneName);
                        Console.Write(Pane.Text);
                    }
                    break;
                default:
                    if (!HostDialogs.Run(Host, Words))
                        Console.WriteLine("Unknown command " + Words[0] + ". " + Help);
                    break;
            }
        }

        private static void Open(Host Host, string FilePath)
        {
            if (Path.GetExtension(FilePath).Equals(".vsdproj", StringComparison.OrdinalIgnoreCase))
            {
                PrintNodes(Host.OpenProject(FilePath));
                return;
            }
            var Frame = Host.OpenDocument(FilePath);
            if (Frame == null)
                return;
            Console.WriteLine("Opened " + Frame.Path + " (" + Frame.TextView.Lines.Document.Buffer.ContentType.TypeName + ")" + (Frame.Document.ProjectItem != null ? " in project " + Frame.Document.ProjectItem.ContainingProject.Name : ""));
            foreach (var Logged in Host.Editor.Errors)
                Console.WriteLine("editor: " + Logged);
            Host.Editor.Errors.Clear();
            PrintParts(Frame.TextView.Lines.Document);
        }

        private static HostTextView ActiveView(Host Host)
        {
            var Frame = Host.ActiveFrame;
            if (Frame == null)
                throw new InvalidOperationException("No document is open.");
            return Frame.TextView;
        }

        private static void PrintCaret(Host Host)
        {
            int Line, Column;
            ActiveView(Host).GetCaretPos(out Line, out Column);
            Console.WriteLine("Caret at " + (Line + 1) + ":" + (Column + 1));
        }

        /// <summary>Each character as a key press through the view's command chain.</summary>
        private static void Type(Host Host, string Text)
        {
            var View = ActiveView(Host);
            for (int i = 0; i < Text.Length; i++)
            {
                // A real keyboard sends Enter and Backspace as their own keys. Here a backslash
                // followed by n or b always becomes RETURN or BACKSPACE, so these two pairs can
                // never be typed as literal text. A backslash before any other character is typed
                // as itself.
                if (Text[i] == '\\' && i + 1 < Text.Length && (Text[i + 1] == 'n' || Text[i + 1] == 'b'))
                {
                    View.Execute(VSConstants.VSStd2K, (uint)(Text[++i] == 'n' ? VSConstants.VSStd2KCmdID.RETURN : VSConstants.VSStd2KCmdID.BACKSPACE), null);
                    continue;
                }
                View.Execute(VSConstants.VSStd2K, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, (ushort)Text[i]);
            }
        }

        /// <summary>The mouse rests over the position: the quick info the editor then shows.</summary>
        private static void Hover(Host Host, int Line, int Column)
        {
            var Document = ActiveView(Host).Lines.Document;
            var Broker = Host.Editor.Container.GetExportedValue<IQuickInfoBroker>();
            // The mouse comes to rest from elsewhere: a tip shown before is gone.
            foreach (var Shown in Broker.GetSessions(Document.View))
                Shown.Dismiss();
            Document.View.HoverAt(Document.Buffer.CurrentSnapshot.GetLineFromLineNumber(Line).Start.Position + Column);
            var Session = Broker.GetSessions(Document.View).LastOrDefault();
            if (Session == null)
            {
                Console.WriteLine("No quick info.");
                return;
            }
            var Span = Session.ApplicableToSpan.GetSpan(Document.Buffer.CurrentSnapshot);
            Console.WriteLine("Quick info for " + Where(Span) + " " + Quote(Span.GetText()) + ":");
            foreach (var Content in Session.QuickInfoContent)
                Console.WriteLine(Content);
        }

        /// <summary>Signature help at the caret, as the editor shows it: each signature (* the selected
        /// one), its documentation and its parameters (> the current one).</summary>
        private static void PrintSignatures(Host Host)
        {
            var Document = ActiveView(Host).Lines.Document;
            var Broker = Host.Editor.Container.GetExportedValue<ISignatureHelpBroker>();
            Broker.DismissAllSessions(Document.View);
            var Session = Broker.TriggerSignatureHelp(Document.View);
            if (Session == null)
            {
                Console.WriteLine("No signature help.");
                return;
            }
            foreach (var Signature in Session.Signatures)
            {
                var Span = Signature.ApplicableToSpan.GetSpan(Document.Buffer.CurrentSnapshot);
                Console.WriteLine((Signature == Session.SelectedSignature ? "* " : "  ") + Signature.Content + " for " + Where(Span) + " " + Quote(Span.GetText()));
                Console.WriteLine("    " + Signature.Documentation.Replace("\n", "\n    "));
                foreach (var Parameter in Signature.Parameters)
                    Console.WriteLine("    " + (Parameter == Signature.CurrentParameter ? "> " : "  ") + Signature.Content.Substring(Parameter.Locus.Start, Parameter.Locus.Length) + ": " + Parameter.Documentation);
            }
        }

        private static string Where(SnapshotSpan Span)
        {
            var Line = Span.Start.GetContainingLine();
            return (Line.LineNumber + 1) + ":" + (Span.Start.Position - Line.Start.Position + 1) + "+" + Span.Length;
        }

        private static string Quote(string Text)
        {
            Text = Text.Replace("\r", "").Replace("\n", "\\n");
            return "'" + (Text.Length > 40 ? Text.Substring(0, 40) + "..." : Text) + "'";
        }

        /// <summary>What the classifiers and taggers made for the document give for its whole text.</summary>
        public static void PrintParts(EditorDocument Document)
        {
            var Spans = Document.GetClassificationSpans();
            Console.WriteLine("Classification spans: " + Spans.Count);
            foreach (var Span in Spans)
                Console.WriteLine("  " + Where(Span.Span) + " " + Span.ClassificationType.Classification + " " + Quote(Span.Span.GetText()));
            var Tags = Document.GetTags<ITag>();
            foreach (var Group in Tags.GroupBy(t => t.Tag.GetType().Name))
            {
                Console.WriteLine(Group.Key + ": " + Group.Count());
                foreach (var Tag in Group)
                {
                    string Detail;
                    if (Tag.Tag is ErrorTag)
                        Detail = ((ErrorTag)Tag.Tag).ErrorType + " " + ((ErrorTag)Tag.Tag).ToolTipContent;
                    else if (Tag.Tag is IOutliningRegionTag)
                        Detail = "collapsed as " + ((IOutliningRegionTag)Tag.Tag).CollapsedForm;
                    else if (Tag.Tag is TextMarkerTag)
                        Detail = ((TextMarkerTag)Tag.Tag).Type;
                    else
                        Detail = Tag.Tag.ToString();
                    Console.WriteLine("  " + Where(Tag.Span) + " " + Detail + " " + Quote(Tag.Span.GetText()));
                }
            }
            foreach (var Logged in Document.Host.Errors)
                Console.WriteLine("editor: " + Logged);
            Document.Host.Errors.Clear();
        }

        private static void PrintNodes(EnvDTE.Project Project)
        {
            Console.WriteLine("Project " + Project.Name + " (" + Project.FullName + ")");
            PrintItems(Project.ProjectItems, "  ");
        }

        private static void PrintItems(EnvDTE.ProjectItems Items, string Indent)
        {
            foreach (EnvDTE.ProjectItem Item in Items)
            {
                bool Folder = Item.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFolder;
                Console.WriteLine(Indent + Item.Name + (Folder ? "\\" : ""));
                if (Folder)
                    PrintItems(Item.ProjectItems, Indent + "  ");
            }
        }

        /// <summary>Adds through the project's IVsProject.AddItem, under the folder's node (the
        /// project node when none is given).</summary>
        private static void AddItem(Host Host, VSADDITEMOPERATION Operation, string Name, string File, string Folder)
        {
            var Project = HostProjectCommands.FindProject(Host, null);
            uint Parent = VSConstants.VSITEMID_ROOT;
            if (Folder != null)
            {
                object Root;
                Project.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_SaveName, out Root);
                ErrorHandler.ThrowOnFailure(Project.ParseCanonicalName(Path.Combine(Path.GetDirectoryName((string)Root), Folder), out Parent));
            }
            var Result = new VSADDRESULT[1];
            // Visual Studio gets the file from its Add Existing Item or Add New Item dialog. Here
            // it comes from the command line, exactly one file is added per call, and no dialog
            // owner window is passed (IntPtr.Zero).
            ErrorHandler.ThrowOnFailure(((IVsProject)Project).AddItem(Parent, Operation, Name, 1, new[] { File }, IntPtr.Zero, Result));
            PrintNodes((EnvDTE.Project)Host.DTE.Solution.Projects.Item(1));
        }

        private static void RunCommand(Host Host, string Name)
        {
            var Button = Host.MenuButtons.FirstOrDefault(b => String.Equals(b.Item1, Name, StringComparison.OrdinalIgnoreCase)
                || String.Equals(b.Item1, "cmdid" + Name, StringComparison.OrdinalIgnoreCase) || String.Equals(b.Item2, Name, StringComparison.OrdinalIgnoreCase));
            if (Button == null)
            {
                Console.WriteLine("No menu command " + Name + ".");
                PrintCommands(Host);
                return;
            }
            Console.WriteLine("Running " + Button.Item2 + " (" + Button.Item3.ID + ")");
            if (!Host.MenuCommands.GlobalInvoke(Button.Item3))
                Console.WriteLine("The command is not registered.");
        }

        private static EnvDTE.Property Option(Host Host, string Name)
        {
            foreach (var Registration in Host.OptionPageRegistrations)
                foreach (EnvDTE.Property Property in Host.DTE.get_Properties(Registration.CategoryName, Registration.PageName))
                    if (String.Equals(Property.Name, Name, StringComparison.OrdinalIgnoreCase))
                        return Property;
            throw new ArgumentException("No option " + Name + ".");
        }

        /// <summary>As the options page's property grid does: the text through the property type's
        /// converter, the value set on the page.</summary>
        private static void SetOption(Host Host, string Name, string Text)
        {
            var Property = (HostProperty)Option(Host, Name);
            Property.Value = TypeDescriptor.GetConverter(Property.PropertyType).ConvertFromInvariantString(Text);
            Console.WriteLine(Property.Name + " = " + Show(Property.Value));
        }

        /// <summary>As the property grid's collection editor does: a new entry of the list's item type
        /// with the given properties, and the edited list set on the page.</summary>
        private static void AddToOption(Host Host, string Name, string Assignments)
        {
            var Property = (HostProperty)Option(Host, Name);
            var List = (IList)Activator.CreateInstance(Property.PropertyType, Property.Value);
            var ItemType = Property.PropertyType.GetGenericArguments()[0];
            var Item = Activator.CreateInstance(ItemType);
            foreach (var Assignment in Assignments.Split(';').Where(a => a.Contains("=")))
            {
                string Key = Assignment.Substring(0, Assignment.IndexOf('=')).Trim();
                var Descriptor = TypeDescriptor.GetProperties(ItemType)[Key];
                Descriptor.SetValue(Item, Descriptor.Converter.ConvertFromInvariantString(Assignment.Substring(Assignment.IndexOf('=') + 1)));
            }
            List.Add(Item);
            Property.Value = List;
            Console.WriteLine(Property.Name + " = " + Show(Property.Value));
        }

        private static string Show(object Value)
        {
            if (Value is string || !(Value is IEnumerable))
                return Value == null ? "(none)" : Value.ToString();
            return "[" + String.Join("; ", ((IEnumerable)Value).Cast<object>().Select(o => o is string || o.GetType().IsPrimitive || o.GetType().IsEnum ? o.ToString()
                : String.Join(", ", TypeDescriptor.GetProperties(o).Cast<PropertyDescriptor>().Select(p => p.Name + "=" + p.GetValue(o))))) + "]";
        }
    }
}

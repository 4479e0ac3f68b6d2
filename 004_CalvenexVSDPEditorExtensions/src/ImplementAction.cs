/*
 * Offers a smart tag action that inserts stubs for the methods one declared type must supply from
 * another. MethodsToImport picks interface methods not marked final, or abstract methods, and
 * skips names the implementing type already overrides. Invoke inserts each picked method after the
 * last non-whitespace text before the implementing scope's end. GetStringToImplementMethod builds
 * each stub from the method's documentation and signature, with abstract turned into override. Any
 * exception during insertion is written to the output window instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell.Interop;
using Calvenex.VSDP.Parser;
using System.Collections.ObjectModel;

namespace Calvenex.VSDP.EditorExtensions
{
    public class ImplementAction : ISmartTagAction
    {
        private ITextBuffer Buffer;
        /// <summary>
        /// The type that receives the generated stubs; TypeToImplement is the type whose methods
        /// are copied.
        /// </summary>
        private TypeDeclarationStatement TypeImplementing;
        private TypeDeclarationStatement TypeToImplement;

        /// <summary>
        /// Creates a smarttag to implement the specified type.
        /// </summary>
        public ImplementAction(ITextBuffer Buffer, TypeDeclarationStatement TypeImplementing,
            TypeDeclarationStatement TypeToImplement)
        {
            this.Buffer = Buffer;
            this.TypeImplementing = TypeImplementing;
            this.TypeToImplement = TypeToImplement;
        }


        public System.Collections.ObjectModel.ReadOnlyCollection<Microsoft.VisualStudio.Language.Intellisense.SmartTagActionSet> ActionSets
        {
            get { return null; }
        }

        /// <summary>
        /// Returns a description of the operation this smarttag will perform.
        /// </summary>
        public string DisplayText
        {
            // An interface named Foo reads "Implement interface 'Foo'.", the declaration kind
            // being the enum name in lower case.
            get { return "Implement " +
                TypeToImplement.DeclarationType.ToString().ToLower()
                + " '" + TypeToImplement.GetName() + "'."; }
        }

        public ImageSource Icon
        {
            get { return null; }
        }

        /// <summary>
        /// Implements the methods of the specified type.
        /// </summary>
        public void Invoke()
        {
            try
            {
                // The scope's end is followed through the inserts below; the scope's own span stops
                // following the text once the parser reparses it.
                var ScopeEnd = Buffer.CurrentSnapshot.CreateTrackingPoint(TypeImplementing.Scope.Span.End, PointTrackingMode.Positive);
                // Every insert makes a new snapshot, so positions are read again from
                // CurrentSnapshot on each pass.
                foreach (var Method in MethodsToImport(TypeToImplement, TypeImplementing))
                {
                    var Point = new SnapshotPoint(Buffer.CurrentSnapshot,
                        ScopeEnd.GetPosition(Buffer.CurrentSnapshot) - 1);
                    // Steps back over trailing whitespace, so the stub follows the last code
                    // directly: for "x();\n\t" the point stops on ';' and the next line moves it
                    // past it.
                    while (char.IsWhiteSpace(Point.GetChar()))
                        Point -= 1;
                    Point += 1;
                    var IndentCount = CodeOrganizer.GetLineIndentCount(Point.GetContainingLine());
                    string sIndent = new string('\t', IndentCount.Tabs) + new string(' ', IndentCount.Spaces);
                    // Insert returns the new snapshot, which the stub builder needs in order to
                    // see the fresh line and its indentation.
                    var RefreshedBuffer = Buffer.Insert(Point.Position, "\r\n" + sIndent);
                    // 2 is the length of "\r\n": a point of 100 with indent "\t\t" puts the caret
                    // at 104, the end of the new indent.
                    var CaretPoint = Point.Position + sIndent.Length + 2;
                    var ToImplement = GetStringToImplementMethod(Method, new SnapshotPoint(RefreshedBuffer, CaretPoint));
                    Buffer.Insert(CaretPoint, ToImplement);
                }
            }
            catch (Exception e)
            {
                PackageUtils.OutputWindow.Errors.WriteLine("Exception when attempting to implement base classes:\r\n" + e);
            }
        }

        /// <summary>
        /// Returns the documentation lines, the signature and a body, with every body line break
        /// followed by the indent of the line holding Point.
        /// </summary>
        public static string GetStringToImplementMethod(MethodDeclarationStatement Method, SnapshotPoint Point)
        {
            // Prefixes each documentation line with "///": "a\nb" becomes "///a\n///b".
            string Documentation = "///" + Method.DocumentationText.Replace("\n", "\n///");
            Documentation = DocumentationFilter.FixDocumentation(Documentation, Point);
            string sMethodSignature = Method.Span.GetText();

            // Tabs count as spaces only for this check; a signature that opens with "abstract" has
            // every "abstract " replaced, otherwise only the spaced form is, so "public abstract
            // void f()" becomes "public override void f()".
            if (sMethodSignature.Replace('\t', ' ').StartsWith("abstract "))
            {
                sMethodSignature = sMethodSignature.Replace("abstract ", "override ");
            }
            else
            {
                sMethodSignature = sMethodSignature.Replace(" abstract ", " override ");
            }

            var IndentCount = CodeOrganizer.GetLineIndentCount(Point.GetContainingLine());
            string sIndent = new string('\t', IndentCount.Tabs) + new string(' ', IndentCount.Spaces);

            string method = "\r\n" + sMethodSignature + " {\r\n";
            // Only a method that is its own scope's statement gets a body that forwards to super;
            // otherwise the body is left empty.
            if (Method.Scope.ScopeStatement == Method)
            {
                method += "\tsuper." + (string)Method.Name + "(";
                foreach (var p in Method.GetParameters())
                {
                    // Parameters with a blank identifier are left out of the forwarded call.
                    if (!string.IsNullOrWhiteSpace(p.Name.Identifier))
                    {
                        method += (string)p.Name + ", ";
                    }
                }
                // Drops the separator after the last argument: "super.f(a, b, " becomes
                // "super.f(a, b".
                if (method.EndsWith(", "))
                {
                    method = method.Substring(0, method.Length - 2);
                }
                method += ");";
            }

            method += "\r\n}";

            // The documentation is not re-indented here; with indent "\t" the closing "\r\n}"
            // becomes "\r\n\t}".
            method = Documentation + method.Replace("\n", "\n" + sIndent);

            return method;
        }

        /// <summary>
        /// Yields lazily, so the override check runs against the implementing scope as each method
        /// is pulled.
        /// </summary>
        public static IEnumerable<MethodDeclarationStatement> MethodsToImport(
            TypeDeclarationStatement TypeToImplement, TypeDeclarationStatement TypeImplementing)
        {
            // && binds tighter than ||: a method is taken when it is non-final in an interface, or
            // abstract in any type; false keeps the search to the type's own scope.
            foreach (MethodDeclarationStatement Method in TypeToImplement.Scope.GetStatements(c =>
                c.StatementType == StatementType.Method &&
                (TypeToImplement.DeclarationType == ObjectDeclarationType.Interface &&
                !c.Modifiers.HasFlag(Modifier.Final) ||
                c.Modifiers.HasFlag(Modifier.Abstract)), false))
            {
                // Methods already overridden by name are skipped; overloads with the same name
                // count as implemented too. A method with a body owns a child scope, so the
                // search takes in the child scopes.
                if (TypeImplementing.Scope.GetStatements(c =>
                    c.StatementType == StatementType.Method &&
                    c.Modifiers.HasFlag(Modifier.Override), true).Any(c =>
                        ((MethodDeclarationStatement)c).Name.Identifier == Method.Name.Identifier))
                {
                    continue;
                }
                yield return Method;
            }
        }


        public bool IsEnabled
        {
            get { return true; }
        }
    }
}

using Microsoft.VisualStudio.Text.Editor;
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Controls;
using System.Windows;
using Calvenex.VSDP.Parser;
using VSDP.Common;

namespace Calvenex.VSDP.EditorExtensions
{
    /// <summary>
    /// Serves as the base class for the simple and tree-like models for the navbar.
    /// </summary>
    public abstract class NavBarBase<T> : IWpfTextViewMargin where T : System.Windows.FrameworkElement, new()
    {
        /// <summary>
        /// The WPF element displayed in the margin.
        /// </summary>
        protected T Element;

        protected IWpfTextView View;

        /// <summary>
        /// The parser for the editor view in focus.
        /// </summary>
        protected Parser Parser;

        /// <summary>
        /// Set to true when any method internally changes the selected statement.
        /// </summary>
        private bool IsSelecting = false;

        /// <summary>
        /// Responsible for populating the Element control with the appropriate items.
        /// </summary>
        protected abstract void PopulateControl();

        /// <summary>
        /// Selects the statement for the specified active statement and active scope.
        /// </summary>
        protected abstract void SelectStatement(IStatement Statement, IScope Scope);

        /// <summary>
        /// Gets the visual element.
        /// </summary>
        public System.Windows.FrameworkElement VisualElement
        {
            get { return Element; }
        }

        /// <summary>
        /// Gets whether the element is enabled.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the margin size, unless the Element has no FontSize property, and in that case 20.
        /// </summary>
        public double MarginSize
        {
            get
            {
                if (Element is System.Windows.Controls.Control)
                {
                    return (Element as System.Windows.Controls.Control).FontSize;
                }
                else
                {
                    return 20;
                }
            }
        }

        /// <summary>
        /// Guards the clear-and-repopulate step in GenerateMembers so two reparses on different
        /// threads don't interleave their rebuilds.
        /// </summary>
        protected object SyncLock = new object();

        /// <summary>
        /// Read on every rebuild rather than once, so a changed NavigationBarHeight option applies
        /// at the next reparse; 250 is used when the option is unset.
        /// </summary>
        VSDPOptions.OptionWrapper<int> MaxHeight = VSDPOptions.CreateWrapper<int>("NavigationBarHeight", 250);

        /// <summary>
        /// The handlers the constructor subscribes, kept so that Dispose can remove them.
        /// </summary>
        EventHandler InitializedHandler;
        Action<IScope> ScopeReparsedHandler;
        EventHandler<CaretPositionChangedEventArgs> CaretHandler;
        EventHandler<Microsoft.VisualStudio.Text.TextContentChangedEventArgs> BufferHandler;

        protected NavBarBase(IWpfTextView View)
        {
            this.View = View;
            Parser = ParseManager.GetParser(View.TextBuffer);

            //create a new control of type T
            Element = new T();
            ((System.Windows.FrameworkElement)Element).Initialized += InitializedHandler = (o, e) => { Element.Dispatcher.BeginInvoke(
                new EventHandler(Element_Initialized), o, e); };

            // Parser and buffer events can arrive off the UI thread, so each handler is queued on
            // the element's dispatcher instead of touching WPF objects directly.
            Parser.ScopeReparsed += ScopeReparsedHandler = c => Element.Dispatcher.BeginInvoke(
                new Action<IScope>(Parser_ScopeReparsed), c);

            View.Caret.PositionChanged += CaretHandler = (o, e) => Element.Dispatcher.BeginInvoke(
                        new EventHandler<CaretPositionChangedEventArgs>(Caret_PositionChanged), o, e);

            View.TextBuffer.Changed += BufferHandler = (o, e) => Element.Dispatcher.BeginInvoke(new EventHandler<Microsoft.VisualStudio.Text.TextContentChangedEventArgs>(TextBuffer_Changed), o, e);
        }

        void TextBuffer_Changed(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
        {
            UpdateSelected();
        }

        /// <summary>
        /// Finds the active statement and scope, then calls SelectStatement.
        /// </summary>
        void UpdateSelected()
        {
            try
            {
                int Position = View.Caret.Position.BufferPosition.Position;

                IStatement Statement = Parser.Module.GetStatementAtPoint(Position);
                IScope Scope = Parser.Module.GetScopeAtPoint(Position);

                // While true, selection changes made by SelectStatement are treated as
                // programmatic; NavigationEnabled then returns false so the caret isn't moved back
                // to the item.
                IsSelecting = true;
                try
                {
                    // Wait blocks until SelectStatement has run, so IsSelecting is reset only
                    // after the selection is done. If this is called on the UI thread itself, the
                    // wait cannot finish while the queued work is still pending.
                    Element.Dispatcher.BeginInvoke(
                        new Action(() => SelectStatement(Statement, Scope)))
                        .Wait();
                }
                finally
                {
                    IsSelecting = false;
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged and swallowed, so a parser error never breaks caret
                // movement or typing.
                PackageUtils.OutputWindow.Errors.WriteLine("Error updating navigation bar:\r\n" +
                    ex);
            }
        }

        void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            UpdateSelected();
        }

        void Element_Initialized(object sender, EventArgs e)
        {
            GenerateMembers();
            UpdateSelected();
        }

        public void Dispose()
        {
            // The very delegates the constructor subscribed are removed.
            Parser.ScopeReparsed -= ScopeReparsedHandler;
            View.Caret.PositionChanged -= CaretHandler;
            View.TextBuffer.Changed -= BufferHandler;
            Element.Initialized -= InitializedHandler;
        }

        void Parser_ScopeReparsed(IScope obj)
        {
            GenerateMembers();
            UpdateSelected();
        }

        public Microsoft.VisualStudio.Text.Editor.ITextViewMargin GetTextViewMargin(string marginName)
        {
            if (marginName == "VSDPNavBar")
            {
                return this;
            }

            return null;
        }

        /// <summary>
        /// Gets the display string for a statement.
        /// </summary>
        protected string GetDescription(IStatement Statement)
        {
            var MethodDeclaration = Statement as MethodDeclarationStatement;

            if (MethodDeclaration == null)
            {
                // A statement without a usable name falls back to its ToString text. The leading
                // space separates the text from the icon in GetPanel.
                string sName = Statement.GetName();

                if (string.IsNullOrWhiteSpace(sName))
                {
                    return " " + Statement.ToString();
                }

                else
                {
                    return " " + sName;
                }
            }
            else
            {
                string Signature = Statement.GetName();

                Signature += '(';
                foreach (Parameter p in MethodDeclaration.GetParameters())
                    Signature += p.ToString() + ", ";

                // Drops the trailing ", " after the last parameter. With no parameters the string
                // still ends in "(" and is left as is, giving "Name()".
                if (!Signature.EndsWith("("))
                    Signature = Signature.Substring(0, Signature.Length - 2);

                Signature += ")";
                return " " + Signature;
            }
        }
        
        /// <summary>
        /// Sorts elements by name.
        /// </summary>
        protected int Sorter(System.Windows.FrameworkElement First, System.Windows.FrameworkElement Second)
        {
            // Every element passed to the sort must carry an IStatement in Tag, as GetPanel and
            // GetItem set; anything else throws an invalid cast.
            var sFirstName = ((IStatement)First.Tag).GetName();
            var sSecondName = ((IStatement)Second.Tag).GetName();

            return StringComparer.InvariantCultureIgnoreCase.Compare(
                sFirstName,
                sSecondName);
        }

        /// <summary>
        /// Creates the visual element used to display a particular statement
        /// in the navigation bar.
        /// </summary>
        protected System.Windows.Controls.StackPanel GetPanel(IStatement Statement, double Size)
        {
            StackPanel Panel = new StackPanel();
            Panel.Orientation = Orientation.Horizontal;
            var Image = ImageManager.GetImageForStatement(Statement);

            // Icon and text are 1.5 times the font size, e.g. 18 pixels for a 12-point font,
            // matching the row height used by MarginSize.
            Panel.Children.Add(new Image()
            {
                Source = Image,
                Width = Size * 1.5,
                Height = Size * 1.5
            });

            var Text = GetDescription(Statement);

            Panel.Children.Add(new TextBlock()
            {
                Text = Text,
                Height = Size * 1.5
            });

            Panel.Tag = Statement;

            return Panel;
        }

        /// <summary>
        /// Generates members for the navigation bar.
        /// </summary>
        void GenerateMembers()
        {
            // The lock is held until the dispatcher has finished rebuilding, because of the Wait.
            // If this runs on the UI thread, the Wait cannot return.
            lock (SyncLock)
            {
                //marshal to the UI thread
                Element.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //if it's an items control we want to clear it so we don't start plopping
                    //the same things in there over and over again.
                    if (Element is System.Windows.Controls.ItemsControl)
                    {
                        (Element as System.Windows.Controls.ItemsControl).Items.Clear();
                    }

                    // Copying the option value into MaxHeight stops a large file's tree from
                    // growing past the configured height.
                    Element.MaxHeight = MaxHeight.Value;

                    //now generate the items.
                    PopulateControl();

                })).Wait();

            }
        }

        /// <summary>
        /// Gets whether or not the editor should navigate to a statement when one is selected
        /// within the navigation bar.
        /// </summary>
        protected bool NavigationEnabled()
        {
            // Returns false while UpdateSelected is changing the selection, so only user clicks
            // cause navigation.
            return IsSelecting == false;
        }
    }
}

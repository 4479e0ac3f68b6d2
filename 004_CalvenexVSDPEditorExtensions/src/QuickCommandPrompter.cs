/*
 * Lets the user type a command name, a space and an argument; after OK the caller reads
 * SelectedCommand and Argument. On each text change, the first word is looked up in
 * QuickCommandHandler. The autocomplete list and the description label are rebuilt only when the
 * matched command differs from the previous one. With no match, the list offers every command name
 * followed by a space; with a match, it offers that name joined to each generated argument.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Calvenex.VSDP.EditorExtensions
{
    /// <summary>
    /// Prompts for a quick command line: the command's name, then its argument, e.g.
    /// "open Component.d". The names of every registered command are offered, and once a known
    /// name is typed, the entries its AutoCompleteGenerator gives for the argument.
    /// </summary>
    public class QuickCommandPrompter : Form
    {
        private TextBox txtCommand;
        private Label lblDescription;
        private Button btnRun;
        private Button btnCancel;

        public QuickCommandPrompter()
        {
            InitializeComponent();
            txtCommand.TextChanged += txtCommand_TextChanged;
            // Fills the list with every command name before anything is typed; because Current is
            // now null, later lookups that also find nothing skip the rebuild.
            UpdateCompletions(null);
        }

        /// <summary>
        /// The first word of the typed line.
        /// </summary>
        public string SelectedCommand
        {
            get
            {
                var Text = txtCommand.Text.Trim();
                int Space = Text.IndexOf(' ');
                // Example: "  open Component.d " trims to "open Component.d", so this gives "open"
                // and Argument gives "Component.d".
                return Space < 0 ? Text : Text.Substring(0, Space);
            }
        }

        /// <summary>
        /// Whatever follows the first word, blank when nothing does.
        /// </summary>
        public string Argument
        {
            get
            {
                var Text = txtCommand.Text.Trim();
                int Space = Text.IndexOf(' ');
                return Space < 0 ? "" : Text.Substring(Space + 1).Trim();
            }
        }

        /// <summary>
        /// The command the completions were last built for; null while the first word names no
        /// command.
        /// </summary>
        private QuickCommand Current;

        private void txtCommand_TextChanged(object sender, EventArgs e)
        {
            var Command = QuickCommandHandler.GetCommand(SelectedCommand);
            if (Command != Current)
                UpdateCompletions(Command);
        }

        private void UpdateCompletions(QuickCommand Command)
        {
            Current = Command;
            var List = new AutoCompleteStringCollection();
            if (Command == null)
            {
                List.AddRange(QuickCommandHandler.GetCommands().Select(c => c.CommandName + " ").ToArray());
                lblDescription.Text = "";
            }
            else
            {
                if (Command.AutoCompleteGenerator != null)
                {
                    foreach (string Entry in Command.AutoCompleteGenerator(Command))
                        List.Add(Command.CommandName + " " + Entry);
                }
                lblDescription.Text = Command.CommandName + " " + Command.Description;
            }
            txtCommand.AutoCompleteCustomSource = List;
        }

        private void btnRun_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private void InitializeComponent()
        {
            this.txtCommand = new TextBox();
            this.lblDescription = new Label();
            this.btnRun = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();

            this.txtCommand.Location = new System.Drawing.Point(12, 12);
            this.txtCommand.Size = new System.Drawing.Size(360, 20);
            this.txtCommand.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            this.txtCommand.AutoCompleteSource = AutoCompleteSource.CustomSource;
            this.txtCommand.TabIndex = 0;

            this.lblDescription.Location = new System.Drawing.Point(12, 38);
            this.lblDescription.Size = new System.Drawing.Size(360, 20);

            this.btnRun.Location = new System.Drawing.Point(298, 64);
            this.btnRun.Size = new System.Drawing.Size(74, 24);
            this.btnRun.TabIndex = 1;
            this.btnRun.Text = "Run";
            this.btnRun.Click += new EventHandler(this.btnRun_Click);

            this.btnCancel.Location = new System.Drawing.Point(12, 64);
            this.btnCancel.Size = new System.Drawing.Size(74, 24);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);

            this.AcceptButton = this.btnRun;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 96);
            this.Controls.Add(this.txtCommand);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.btnRun);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "QuickCommandPrompter";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Quick Command";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

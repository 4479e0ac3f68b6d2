/*
 * Collects a new type's name, kind, base type and interface list in a modal dialog. It reports OK
 * only when the trimmed name is not empty, and the caller then reads the four properties. The kind
 * list is filled from ObjectType, so a new enum member becomes a new choice.
 */
using System;
using System.Windows.Forms;

namespace Calvenex.VSDP.EditorExtensions
{
    /// <summary>
    /// Asks for a new type's name, kind, base type and interfaces; the kind's name is also the name
    /// of the item template the file is made from (Templates\Items\VSDP\Class.d, ...).
    /// </summary>
    public class AddClassForm : Form
    {
        public enum ObjectType
        {
            Class,
            Interface,
            Struct
        }

        private TextBox txtName;
        private ComboBox cmbType;
        private TextBox txtBase;
        private TextBox txtInterfaces;
        private Button btnAdd;
        private Button btnCancel;

        public AddClassForm(string DefaultName)
        {
            InitializeComponent();
            // The combo box uses DropDownList style and this data source, so SelectedItem is
            // always one of the enum's values and never free text, and the cast in DeclarationType
            // holds.
            cmbType.DataSource = Enum.GetValues(typeof(ObjectType));
            txtName.Text = DefaultName;
        }

        public string TypeName
        {
            get { return txtName.Text.Trim(); }
        }

        public ObjectType DeclarationType
        {
            get { return (ObjectType)cmbType.SelectedItem; }
        }

        public string BaseType
        {
            get { return txtBase.Text.Trim(); }
        }

        /// <summary>
        /// The interfaces as typed; the caller splits them.
        /// </summary>
        public string Interfaces
        {
            get { return txtInterfaces.Text; }
        }

        /// <summary>
        /// Add is also the AcceptButton, so pressing Enter with a blank or all-space name leaves
        /// DialogResult unset and the dialog stays open.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            // A type needs a name.
            if (TypeName.Length > 0)
                DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private static Label MakeLabel(string Text, int Top)
        {
            return new Label { Text = Text, Location = new System.Drawing.Point(12, Top + 3), Size = new System.Drawing.Size(80, 20) };
        }

        private void InitializeComponent()
        {
            this.txtName = new TextBox();
            this.cmbType = new ComboBox();
            this.txtBase = new TextBox();
            this.txtInterfaces = new TextBox();
            this.btnAdd = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();

            this.txtName.Location = new System.Drawing.Point(96, 12);
            this.txtName.Size = new System.Drawing.Size(230, 20);
            this.txtName.TabIndex = 0;

            this.cmbType.Location = new System.Drawing.Point(96, 38);
            this.cmbType.Size = new System.Drawing.Size(230, 20);
            this.cmbType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbType.TabIndex = 1;

            this.txtBase.Location = new System.Drawing.Point(96, 64);
            this.txtBase.Size = new System.Drawing.Size(230, 20);
            this.txtBase.TabIndex = 2;

            this.txtInterfaces.Location = new System.Drawing.Point(96, 90);
            this.txtInterfaces.Size = new System.Drawing.Size(230, 20);
            this.txtInterfaces.TabIndex = 3;

            this.btnAdd.Location = new System.Drawing.Point(252, 120);
            this.btnAdd.Size = new System.Drawing.Size(74, 24);
            this.btnAdd.TabIndex = 4;
            this.btnAdd.Text = "Add";
            this.btnAdd.Click += new EventHandler(this.btnAdd_Click);

            this.btnCancel.Location = new System.Drawing.Point(12, 120);
            this.btnCancel.Size = new System.Drawing.Size(74, 24);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);

            this.AcceptButton = this.btnAdd;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(338, 154);
            this.Controls.Add(MakeLabel("Name", 12));
            this.Controls.Add(this.txtName);
            this.Controls.Add(MakeLabel("Kind", 38));
            this.Controls.Add(this.cmbType);
            this.Controls.Add(MakeLabel("Base type", 64));
            this.Controls.Add(this.txtBase);
            this.Controls.Add(MakeLabel("Interfaces", 90));
            this.Controls.Add(this.txtInterfaces);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "AddClassForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Add Class";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

/*
 * A small dialog where the user types the name of a class, enum, interface or method from a parsed
 * Module, with append-style autocompletion. On Load it fills the suggestion list and Map from the
 * module's statements. Once the dialog closes, SelectedMember looks the typed name up in Map.
 * Enter or Go close it with OK, and Escape or Cancel close it with Cancel, by setting
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using Calvenex.VSDP.Parser;

namespace Calvenex.VSDP
{
  public class MemberPrompter : Form
  {
    private Module File;
    private System.ComponentModel.IContainer components = null;
    private TextBox txtMemberName;
    private Button button1;
    private Button button2;

    /// <summary>
    /// The module is stored before InitializeComponent runs, because the Load handler reads it when
    /// the form is shown.
    /// </summary>
    public MemberPrompter(Module File)
    {
      this.File = File;
      InitializeComponent();
      txtMemberName.KeyDown += txtMemberName_KeyDown;
    }

    private void txtMemberName_KeyDown(object sender, KeyEventArgs e)
    {
      if(e.KeyCode == Keys.Return)
        DialogResult = System.Windows.Forms.DialogResult.OK;

      if (e.KeyCode == Keys.Escape)
        DialogResult = System.Windows.Forms.DialogResult.Cancel;
    }

    /// <summary>
    /// Keyed by member name, and the first statement found with a name wins. Map is filled only in
    /// Load, so SelectedMember returns null for a form that was never shown.
    /// </summary>
    Dictionary<string, IStatement> Map = new Dictionary<string, IStatement>();
    private void MemberPrompter_Load(object sender, EventArgs e)
    {
      txtMemberName.AutoCompleteSource = AutoCompleteSource.CustomSource;
      txtMemberName.AutoCompleteMode = AutoCompleteMode.Append;

      AutoCompleteStringCollection acsc = new AutoCompleteStringCollection();
      foreach (var item in File.GetStatements(c => 
        c.StatementType == StatementType.Type && ((TypeDeclarationStatement)c).DeclarationType == ObjectDeclarationType.Class || 
        c.StatementType == StatementType.Type && ((TypeDeclarationStatement)c).DeclarationType == ObjectDeclarationType.Enum || 
        c.StatementType == StatementType.Type && ((TypeDeclarationStatement)c).DeclarationType == ObjectDeclarationType.Interface || 
        c.StatementType == StatementType.Method, true))
      {
        var ModuleScope = item.Scope.GetDeclarationScope();
        // A statement is kept when its declaration scope is its own or is not a method, which
        // drops declarations nested inside a method body.
        if (ModuleScope.ScopeStatement == item || ModuleScope.ScopeStatement.StatementType != StatementType.Method)
        {
          string MemberName = item.GetName();
          // Statements with no name are skipped, and a repeated name is neither suggested twice
          // nor added to Map twice.
          if (MemberName != null && !Map.ContainsKey(MemberName))
          {
            acsc.Add(MemberName);
            Map.Add(MemberName, item);
          }
        }
      }
      txtMemberName.AutoCompleteCustomSource = acsc;
    }

    public string SelectedMemberName
    {
      get
      {
        // Trimming lets a name typed with surrounding spaces still match a key.
        return txtMemberName.Text.Trim();
      }
    }

    /// <summary>
    /// An exact match is tried first, then a case-insensitive one. For example, typing "foo" with
    /// only the key "Foo" returns Foo's statement. When several keys differ only in case, whichever
    /// FirstOrDefault meets first is used.
    /// </summary>
    public IStatement SelectedMember
    {
      get
      {
        IStatement Member;

        if (!Map.TryGetValue(SelectedMemberName, out Member))
        {
          var CaseInsensitiveMatch = Map.Keys.FirstOrDefault(c => c.Equals(SelectedMemberName, StringComparison.InvariantCultureIgnoreCase));

          if (CaseInsensitiveMatch == null || !Map.TryGetValue(CaseInsensitiveMatch, out Member))
            return null;
        }
        return Member;
      }
    }

    private void button1_Click(object sender, EventArgs e)
    {
      DialogResult = System.Windows.Forms.DialogResult.OK;
    }

    private void button2_Click(object sender, EventArgs e)
    {
      DialogResult = System.Windows.Forms.DialogResult.Cancel;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();

      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.txtMemberName = new TextBox();
      this.button1 = new Button();
      this.button2 = new Button();
      this.SuspendLayout();

      this.txtMemberName.Location = new System.Drawing.Point(12, 12);
      this.txtMemberName.Name = "txtMemberName";
      this.txtMemberName.Size = new System.Drawing.Size(314, 20);
      this.txtMemberName.TabIndex = 0;

      this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.button1.Location = new System.Drawing.Point(252, 38);
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size(74, 24);
      this.button1.TabIndex = 1;
      this.button1.Text = "Go";
      this.button1.UseVisualStyleBackColor = true;
      this.button1.Click += new EventHandler(this.button1_Click);

      this.button2.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.button2.Location = new System.Drawing.Point(12, 38);
      this.button2.Name = "button2";
      this.button2.Size = new System.Drawing.Size(74, 24);
      this.button2.TabIndex = 2;
      this.button2.Text = "Cancel";
      this.button2.UseVisualStyleBackColor = true;
      this.button2.Click += new EventHandler(this.button2_Click);

      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(338, 67);
      this.Controls.Add(this.button2);
      this.Controls.Add(this.button1);
      this.Controls.Add(this.txtMemberName);
      this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
      this.Name = "MemberPrompter";
      this.ShowInTaskbar = false;
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "Member Selector";
      this.Load += new EventHandler(this.MemberPrompter_Load);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}

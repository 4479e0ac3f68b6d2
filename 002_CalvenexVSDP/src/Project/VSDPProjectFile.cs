/*
 * Solution-tree file node for this project type. It gives ".d" files their own icon, appended to
 * the project's shared image list, and answers automation ProjectItem requests with one
 * VSDPOAFileItem created on first use. Commands are routed through CommandHelper the same way as
 * on the project node, and every delete operation is allowed.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Project.Automation;
using System.IO;
using PackageUtils;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using VSDP.Common;

namespace Calvenex.VSDP.Project {
	public class VSDPProjectFile : FileNode {
		VSDPOAFileItem auto;

		int _ImageIndex = int.MaxValue;
		ImageList _Images;
		public override int ImageIndex {
			get {
				// The check ignores case, so only ".d" files get the custom icon. ".di" and other
				// files keep the base icon.
				if (FileName.ToLower().EndsWith(".d"))
					return _ImageIndex;
				return base.ImageIndex;
			}
		}
		/// <summary>
		/// The index is read before appending, so it points at the first new image. Each file node
		/// appends its own copy of the bitmap's images.
		/// </summary>
		public VSDPProjectFile(ProjectNode root, ProjectElement element) : base(root, element){
			_Images = Utilities.GetImageList(typeof(VSDPProjectFile).Assembly.GetManifestResourceStream("Calvenex.VSDP.Resources.VSDPProjectFileNode.bmp"));
			_ImageIndex = root.ImageHandler.ImageList.Images.Count;
			foreach (Image img in _Images.Images) {
				root.ImageHandler.AddImage(img);
			}

			global::VSDP.Common.DocumentListener.AddNode(this);
		}
		public override object GetAutomationObject()	{
			if (auto == null) {
				auto = new VSDPOAFileItem((OAProject)ProjectMgr.GetAutomationObject(), this);
			}
			return auto;
		}

		/// <summary>
		/// Builds a new delegate on each read. VSDPProject registers it for ProjectItem requests.
		/// </summary>
		public OleServiceProvider.ServiceCreatorCallback ServiceCreator{
			get{
				return new OleServiceProvider.ServiceCreatorCallback(CreateServices);
			}
		}
		private object CreateServices(Type ServiceType){
			if(ServiceType == typeof(EnvDTE.ProjectItem)){
				return GetAutomationObject();
			}
			return null;
		}
		protected override bool CanDeleteItem(__VSDELETEITEMOPERATION deleteOperation){
			return true;
		}
		protected override int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result){
			if(CommandHelper.ShouldDispatchCommand(cmdGroup, cmd, FilterTarget.FileNode, this)){
				result = QueryStatusResult.SUPPORTED | QueryStatusResult.ENABLED;
				return VSConstants.S_OK;
			}
			return base.QueryStatusOnNode(cmdGroup, cmd, pCmdText, ref result);
		}
		protected override int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut){
			if (CommandHelper.DispatchCommand(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut, FilterTarget.FileNode, true, this)) {
				return VSConstants.S_OK;
			}
			return base.ExecCommandOnNode(cmdGroup, cmd, nCmdexecopt, pvaIn, pvaOut);
		}
	}

	/// <summary>
	/// Adds only COM visibility and a fixed GUID to OAFileItem. The constructor passes its
	/// arguments straight through.
	/// </summary>
	[ComVisible(true), Guid("61B8F266-631B-4673-B678-62592CE9F4DC")]
	public class VSDPOAFileItem : OAFileItem {
		public VSDPOAFileItem(OAProject project, FileNode node) : base(project, node) {

		}
	}
}

/*
 * Holds a parsed documentation block as a tree of named nodes, each with its text, full text,
 * value, parent and keyed children. Parse hands raw text to DocumentationParser, Root and Level
 * walk the parent links upward, and TryGetDocumentation walks child keys downward to find a nested
 * entry.
 */
using System;

namespace Calvenex.VSDP.Parser
{
	[Serializable()]
	public class Documentation
	{
		private string _Text;
		private string _FullText;
		private DocumentationCollection _Children;
		private string _Value;
		private string _Name;

		private Documentation _Parent;
		/// <summary>
		/// Recurses up the parent chain; a node with no parent is its own root.
		/// </summary>
		public Documentation Root
		{
			get
			{
				if (Parent == null)
				{
					return this;
				}
				return Parent.Root;
			}
		}

		public Documentation Parent
		{
			get
			{
				return _Parent;
			}
		}

		public DocumentationCollection Children
		{
			get
			{
				return _Children;
			}
		}

		public string Text
		{
			get
			{
				return _Text;
			}
		}

		public string Name
		{
			get
			{
				return _Name;
			}
		}

		public string FullText
		{
			get
			{
				return _FullText;
			}
		}

		public string Value
		{
			get
			{
				return _Value;
			}
			set
			{
				_Value = value;
			}
		}

		/// <summary>
		/// Depth is told apart only up to two: the root, its direct children, and every deeper node
		/// as Subchild, so a great-grandchild is also Subchild.
		/// </summary>
		public DocumentationLevel Level
		{
			get
			{
				if (Parent == null)
				{
					return DocumentationLevel.Root;
				}

				if (Parent == Root)
				{
					return DocumentationLevel.Child;
				}

				return DocumentationLevel.Subchild;
			}
		}
		
		private Documentation() { }

		public Documentation(string Text, string Value, string Name, Documentation Parent, string FullText)
		{
			this._Text = Text;
			this._Value = Value;
			this._Name = Name;
			this._Children = new DocumentationCollection();
			this._Parent = Parent;
			this._FullText = FullText;
		}
		
		/// <summary>
		/// Each key descends one level from the current node, e.g. ("Params", "x") reads
		/// Children["Params"].Children["x"]; a missing key gives null, while a null or empty array
		/// or a blank key throws.
		/// </summary>
		public Documentation TryGetDocumentation(params string[] Children)
		{
			if (Children == null || Children.Length == 0)
			{
				throw new ArgumentException("Children was null or empty.");
			}

			Documentation Current = this;
			for (int i = 0; i < Children.Length; i++)
			{
				string Child = Children[i];
				if (string.IsNullOrWhiteSpace(Child))
				{
					throw new ArgumentException("Children contained a null or empty element.", "Children");
				}
				if (!Current.Children.Contains(Child))
				{
					return null;
				}
				Current = Current.Children[Child];
			}
			return Current;
		}

		public static Documentation Parse(string DocumentationText)
		{
			return DocumentationParser.Parse(DocumentationText);
		}
	}
}

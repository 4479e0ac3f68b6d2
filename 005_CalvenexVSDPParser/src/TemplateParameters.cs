/*
 * Holds a template's parameter list and an optional constraint, where a null condition means none,
 * and renders both as text.
 */
using System;

namespace Calvenex.VSDP.Parser
{
	[Serializable]
	public class TemplateParameters
	{
		private Parameter[] _Parameters;
		private IStatement _Condition;

		private TemplateParameters()
		{
		}

		public Parameter[] Parameters
		{
			get { return _Parameters; }
		}

		public IStatement Condition
		{
			get { return _Condition; }
		}

		public bool HasConstraint
		{
			get { return _Condition != null; }
		}

		public TemplateParameters ( Parameter[] Parameters, IStatement Condition )
		{
			_Parameters = Parameters;
			_Condition = Condition;
		}

		/// <summary>
		/// Builds modifiers, type and name for each parameter, then trims the final comma; a length
		/// of 1 means no parameters, leaving (). For example T a and int b give (T a, int b),
		/// followed by the condition if one is set.
		/// </summary>
		public override string ToString()
		{
			string Result = "(";
			foreach(Parameter Parameter in Parameters)
			{
				Result += (Parameter.Modifiers != Modifier.None ? Parameter.Modifiers.ToString() + " " : "") + Parameter.Type + " "
					+ Parameter.Name + ", ";
			}
			if(Result.Length != 1)
				Result = Result.Substring(0, Result.Length - 2).Trim();
			Result += ")";
			if(HasConstraint)
				Result += " " + Condition.ToString();
			return Result;
		}
	}
}

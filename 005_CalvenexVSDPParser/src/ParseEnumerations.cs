using System;
using System.Linq;

namespace Calvenex.VSDP.Parser
{
	/// <summary>
	/// Provides values that indicate object declarations of various types.
	/// </summary>
	public enum ObjectDeclarationType
	{
		/// <summary>
		/// A class object, available in C/Java/C# constructs.
		/// </summary>
		Class,

		/// <summary>
		/// A struct type, available in C/C++ constructs.
		/// </summary>
		Struct,

		/// <summary>
		/// An interface type, available in C#/Java constructs.
		/// </summary>
		Interface,

		/// <summary>
		/// An enum type, available in C/C++ constructs.
		/// </summary>
		Enum,

		/// <summary>
		/// A union type, available in C/C++ constructs.
		/// </summary>
		Union,

		/// <summary>
		/// Indicates an empty/non-existant statement.
		/// </summary>
		None
	}

	/// <summary>
	/// Provides values that indicate how thoroughly a file is parsed.
	/// </summary>
	public enum ParseStyle
	{
		/// <summary>
		/// The order matters: EnsureParsed compares these values with &gt;=.
		/// </summary>
		None,
		Identifiers,
		Full
	}

	/// <summary>
	/// Byte-backed, which keeps each stored reference small.
	/// </summary>
	public enum ReferenceType : byte
	{
		None,
		Reference,
		Declaration
	}

	/// <summary>
	/// Statement kinds; only Method, Type and Module can form declaration scopes.
	/// </summary>
	public enum StatementType
	{
		None,
		Expression,
		Variable,
		Method,
		Alias,
		Import,
		Type,
		Module,
		If,
		Assembly,
		Empty
	}

	public enum DocumentationLevel
	{
		Root,
		Child,
		Subchild
	}

	public enum EstimateType
	{
		Closest,
		Previous,
		Next
	}

	/// <summary>
	/// Provides values that indicate possible modifiers for statement declarations.
	/// </summary>
	[Flags]
	public enum Modifier : long
	{
		/// <summary>
		/// No modifiers associated.
		/// </summary>
		None = 0x0,

		/// <summary>
		/// The modifier indicating this declaration is abstract.
		/// </summary>
		Abstract = 1,

		/// <summary>
		/// The modifier indicating that this declaration is immutable but can still be sub-categorized as a constant.
		/// </summary>
		Const = 1 << 1,

		/// <summary>
		/// The modifier indicating that this declaration is deprecated.
		/// </summary>
		Deprecated = 1 << 2,

		/// <summary>
		/// The modifier indicating that this declaration is final and can no longer be overriden.
		/// </summary>
		Final = 1 << 3,

		/// <summary>
		/// The modifier indicating that this declaration is immutable - no alterations can occur at all.
		/// </summary>
		Immutable = 1 << 4,

		/// <summary>
		/// The modifier indicating that the associated declaration (normally reserved for constants) are
		/// placed in the binary executable's stack memory when used.
		/// </summary>
		In = 1 << 5,

		/// <summary>
		/// inout(type) is specific to template function declarations, and is a keyword placed on a template type to indicate that if an lvalue is given to the function, then the return type should also be an lvalue.
		/// </summary>
		Inout = 1 << 6,

		/// <summary>
		///  is an advanced usage of the rules of definite assignment in a declaration. If a declared local variable is marked as lazy then is it assumed to be already assigned at any point of use, and so will not cause definite assignment errors (thus once marked, the variable can be referenced before assignment). Local variables marked as lazy means skip the static control flow check that they are definitely assigned. However, lazy variables are initialized to the .init value at the point of declaration, thus satisfying the rules of definite assignment.
		/// 
		/// In effect, marking a variable as lazy is an unchecked assertion that it will definitely be assigned before use.
		/// </summary>
		Lazy = 1 << 7,

		/// <summary>
		/// A function marked as nothrow is guaranteed to not throw an exception. Functions with body may only throw an exception or make a call to any function that may throw or ent up by a nothrow call to a function pointer, or delegate.
		/// </summary>
		NoThrow = 1 << 8,

		/// <summary>
		/// The modifier indicating that this declaration overrides a base declaration.
		/// </summary>
		Override = 1 << 9,

		/// <summary>
		/// Defines a statement as being separate from outside statements.
		/// </summary>
		Private = 1 << 10,

		/// <summary>
		/// Defines a statement as being accessible only within the same inheritance hierarchy or declared module.
		/// </summary>
		Protected = 1 << 11,

		/// <summary>
		/// Defines a statement as being accessible to other modules in the same object hierarchy.
		/// </summary>
		Public = 1 << 12,

		/// <summary>
		/// A function that is both nothrow and has no access to global variables or static data (that is, can only be passed values to it) is considered a pure function. A class method marked as pure means it cannot access any non-immutable state except via the this pointer. No extra checking is performed for overriding functions.
		/// </summary>
		Pure = 1 << 13,

		/// <summary>
		/// Applied to structs, arrays, or classes to define them as reference types rather than value types.
		/// </summary>
		Ref = 1 << 14,

		/// <summary>
		/// A resource bound to a function whose reach is only valid for the life of the function and can never be returned from the function.
		/// </summary>
		Scope = 1 << 15,

		/// <summary>
		/// A static variable is local to the module it was declared in. A shared is global to the whole program. If there is a dll shared between two programs, the global storage is local to the dll.
		/// </summary>
		Shared = 1 << 16,

		/// <summary>
		/// A static variable is local to the module it was declared in, not local to the function or struct/class it is declared in. So its name cannot clash with other static names declared in other modules. static data exists independently of any instantiation of a struct or class.
		/// </summary>
		Static = 1 << 17,

		/// <summary>
		/// A synchronized class is one where in each object of that class, only one thread at a time can run any of the non-static non-final member functions. That is, it works like in Java. Note that static, non-final member functions and all member functions of non-synchronized classes do not lock the object. The synchronization only applies to the non-static non-final member functions, although the synchronized attribute applies to all of them. Future versions of D for threaded programming may be enhanced to allow the synchronized attribute to protect static and final member functions of the class.
		/// </summary>
		Synchronized = 1 << 18,

		/// <summary>
		/// Marks a reference to a statement as a template.
		/// </summary>
		Template = 1 << 19,

		/// <summary>
		/// A variable marked as volatile means that its reads and writes are never removed, reordered, cached, or shared between threads. Limited memory is allowed to be shared across object boundaries.
		/// </summary>
		Volatile = 1 << 20,

		/// <summary>
		///  declarations are guaranteed to be shared only within the module they are implemented in.
		/// </summary>
		__GShared = 1 << 21,

		/// <summary>
		/// An unrecognized modifier.
		/// </summary>
		Unknown = 1 << 22,

		/// <summary>
		/// A modifier that conditional compilation is assigned to a given statement's visibility at compile time.
		/// </summary>
		Version = 1 << 23,

		/// <summary>
		/// A modifier that describes a statement as being prototypal to be overriden dynamically later.
		/// </summary>
		Extern = 1 << 24,

		/// <summary>
		/// A modifier that describes a statement as being dynamically alignable to all necessary requirements.
		/// </summary>
		Align = 1 << 25,

		/// <summary>
		/// A modifier allowing a function to use system-calls.
		/// </summary>
		System = 1 << 26,

		/// <summary>
		/// Describes a statement as being enabled or disabled at certain points.
		/// </summary>
		Disable = 1 << 27,

		/// <summary>
		/// Describes a method as a getter or setter declaration.
		/// </summary>
		Property = 1 << 28,

		/// <summary>
		/// Defines a statement as being completely compiler-safe, as well as usage of it by other users.
		/// </summary>
		Trusted = 1 << 29,

		/// <summary>
		/// Sets a safety level for a given function or statement.
		/// </summary>
		Safe = 1 << 30,

		/// <summary>
		/// Indicates a binary function will be exported to the executable.
		/// </summary>
		Export = 1L << 31,

		/// <summary>
		/// Sets a package name for the given statement as an enforced rule.
		/// </summary>
		Package = 1L << 32,

		/// <summary>
		/// Describes a statement as being existing within a conditional block.
		/// </summary>
		If = 1L << 33,

		/// <summary>
		/// Describes a parameter as being passed by initialized reference.
		/// </summary>
		Out = 1L << 34,

		/// <summary>
		/// Describes a statement as being existent within a debug block.
		/// </summary>
		Debug = 1L << 35
	}
}

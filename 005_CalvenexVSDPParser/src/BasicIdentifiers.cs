/*
 * Holds fixed word and symbol tables used to classify tokens: reserved words, modifiers,
 * attributes, basic type names, operators, punctuation and inline-assembly words. Each list is a
 * string array, and most also get a HashSet copy for membership tests. All of them are built once,
 * when the static class is first touched. C# runs these static initializers in textual order, so
 * every set and derived list must stay below the fields it reads; moving one above its source
 * would hand it a null and make type initialization fail. Lookups through the sets use the
 * default, case-sensitive string comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvenex.VSDP.Parser
{
	public static class BasicIdentifiers
	{
		/// <summary>
		/// One entry per ObjectDeclarationType member name, lowercased, in the order Enum.GetNames
		/// returns them (by underlying value), so adding an enum member adds a word here with no
		/// other change.
		/// </summary>
		public static readonly string[] ObjectDeclarations = Enum.GetNames(typeof(ObjectDeclarationType)).Select(c => c.ToLower()).ToArray();
		/// <summary>
		/// A subset of ReservedKeywords that contains none of the Modifiers or BasicTypes entries;
		/// KeywordsNoModifiersOrTypesSet further down copies it for lookup.
		/// </summary>
		public static readonly string[] KeywordsNoModifiersOrTypes = new string[]
		{
			"alias", "asm", "assert", "body", "break", "case", "cast", "catch",
			"class", "continue", "default", "delete", "do", "else", "enum", "false",
			"finally", "for", "foreach", "foreach_reverse", "goto", "if", "import",
			"interface", "invariant", "is", "macro", "mixin", "module", "new", "null", "pragma",
			"return", "struct", "switch", "template", "throw", "true", "try",
			"typedef", "typeid", "union", "unittest", "while", "with",
			"__FILE__", "__LINE__"
		};

		/// <summary>
		/// The four words that can qualify a type; each one is also in Modifiers, so a token that
		/// matches here matches ModifiersSet too.
		/// </summary>
		public static readonly HashSet<string> TypeModifiers = new HashSet<string>()
		{
			"const", "shared", "immutable", "inout"
		};

		/// <summary>
		/// Register names, a few directive words and instruction mnemonics are packed into one
		/// string and split on space, CR, LF and tab with empty entries dropped, so the layout tabs
		/// and line ends vanish and only words remain. For example the line holding xorps, a space,
		/// addsubpd, a tab and addsubps yields three entries, and ST(0) stays one entry because
		/// parentheses are not separators. Case is kept: registers are upper case and mnemonics
		/// lower case.
		/// </summary>
		public static readonly string[] AssemblyInstructions = 
			("AL AH AX EAX\r\n" +
			"\t\t\tBL BH BX EBX\r\n" +
			"\t\t\tCL CH CX ECX\r\n" +
			"\t\t\tDL DH DX EDX\r\n" +
			"\t\t\tBP EBP\r\n" +
			"\t\t\tSP ESP\r\n" +
			"\t\t\tDI EDI\r\n" +
			"\t\t\tSI ESI\r\n" +
			"\t\t\tES CS SS DS GS FS\r\n" +
			"\t\t\tCR0 CR2 CR3 CR4\r\n" +
			"\t\t\tDR0 DR1 DR2 DR3 DR6 DR7\r\n" +
			"\t\t\tTR3 TR4 TR5 TR6 TR7\r\n" +
			"\t\t\tST\r\n" +
			"\t\t\tST(0) ST(1) ST(2) ST(3) ST(4) ST(5) ST(6) ST(7)\r\n" +
			"\t\t\tMM0 MM1 MM2 MM3 MM4 MM5 MM6 MM7\r\n" +
			"\t\t\tXMM0 XMM1 XMM2 XMM3 XMM4 XMM5 XMM6 XMM7 align even naked\r\n" +
			"\t\t\taaa\taad\taam\taas\tadc\r\n" +
			"\t\t\tadd\taddpd\taddps\taddsd\taddss\r\n" +
			"\t\t\tand\tandnpd\tandnps\tandpd\tandps\r\n" +
			"\t\t\tarpl\tbound\tbsf\tbsr\tbswap\r\n" +
			"\t\t\tbt\tbtc\tbtr\tbts\tcall\r\n" +
			"\t\t\tcbw\tcdq\tclc\tcld\tclflush\r\n" +
			"\t\t\tcli\tclts\tcmc\tcmova\tcmovae\r\n" +
			"\t\t\tcmovb\tcmovbe\tcmovc\tcmove\tcmovg\r\n" +
			"\t\t\tcmovge\tcmovl\tcmovle\tcmovna\tcmovnae\r\n" +
			"\t\t\tcmovnb\tcmovnbe\tcmovnc\tcmovne\tcmovng\r\n" +
			"\t\t\tcmovnge\tcmovnl\tcmovnle\tcmovno\tcmovnp\r\n" +
			"\t\t\tcmovns\tcmovnz\tcmovo\tcmovp\tcmovpe\r\n" +
			"\t\t\tcmovpo\tcmovs\tcmovz\tcmp\tcmppd\r\n" +
			"\t\t\tcmpps\tcmps\tcmpsb\tcmpsd\tcmpss\r\n" +
			"\t\t\tcmpsw\tcmpxch8b\tcmpxchg\tcomisd\tcomiss\r\n" +
			"\t\t\tcpuid\tcvtdq2pd\tcvtdq2ps\tcvtpd2dq\tcvtpd2pi\r\n" +
			"\t\t\tcvtpd2ps\tcvtpi2pd\tcvtpi2ps\tcvtps2dq\tcvtps2pd\r\n" +
			"\t\t\tcvtps2pi\tcvtsd2si\tcvtsd2ss\tcvtsi2sd\tcvtsi2ss\r\n" +
			"\t\t\tcvtss2sd\tcvtss2si\tcvttpd2dq\tcvttpd2pi\tcvttps2dq\r\n" +
			"\t\t\tcvttps2pi\tcvttsd2si\tcvttss2si\tcwd\tcwde\r\n" +
			"\t\t\tda\tdaa\tdas\tdb\tdd\r\n" +
			"\t\t\tde\tdec\tdf\tdi\tdiv\r\n" +
			"\t\t\tdivpd\tdivps\tdivsd\tdivss\tdl\r\n" +
			"\t\t\tdq\tds\tdt\tdw\temms\r\n" +
			"\t\t\tenter\tf2xm1\tfabs\tfadd\tfaddp\r\n" +
			"\t\t\tfbld\tfbstp\tfchs\tfclex\tfcmovb\r\n" +
			"\t\t\tfcmovbe\tfcmove\tfcmovnb\tfcmovnbe\tfcmovne\r\n" +
			"\t\t\tfcmovnu\tfcmovu\tfcom\tfcomi\tfcomip\r\n" +
			"\t\t\tfcomp\tfcompp\tfcos\tfdecstp\tfdisi\r\n" +
			"\t\t\tfdiv\tfdivp\tfdivr\tfdivrp\tfeni\r\n" +
			"\t\t\tffree\tfiadd\tficom\tficomp\tfidiv\r\n" +
			"\t\t\tfidivr\tfild\tfimul\tfincstp\tfinit\r\n" +
			"\t\t\tfist\tfistp\tfisub\tfisubr\tfld\r\n" +
			"\t\t\tfld1\tfldcw\tfldenv\tfldl2e\tfldl2t\r\n" +
			"\t\t\tfldlg2\tfldln2\tfldpi\tfldz\tfmul\r\n" +
			"\t\t\tfmulp\tfnclex\tfndisi\tfneni\tfninit\r\n" +
			"\t\t\tfnop\tfnsave\tfnstcw\tfnstenv\tfnstsw\r\n" +
			"\t\t\tfpatan\tfprem\tfprem1\tfptan\tfrndint\r\n" +
			"\t\t\tfrstor\tfsave\tfscale\tfsetpm\tfsin\r\n" +
			"\t\t\tfsincos\tfsqrt\tfst\tfstcw\tfstenv\r\n" +
			"\t\t\tfstp\tfstsw\tfsub\tfsubp\tfsubr\r\n" +
			"\t\t\tfsubrp\tftst\tfucom\tfucomi\tfucomip\r\n" +
			"\t\t\tfucomp\tfucompp\tfwait\tfxam\tfxch\r\n" +
			"\t\t\tfxrstor\tfxsave\tfxtract\tfyl2x\tfyl2xp1\r\n" +
			"\t\t\thlt\tidiv\timul\tin\tinc\r\n" +
			"\t\t\tins\tinsb\tinsd\tinsw\tint\r\n" +
			"\t\t\tinto\tinvd\tinvlpg\tiret\tiretd\r\n" +
			"\t\t\tja\tjae\tjb\tjbe\tjc\r\n" +
			"\t\t\tjcxz\tje\tjecxz\tjg\tjge\r\n" +
			"\t\t\tjl\tjle\tjmp\tjna\tjnae\r\n" +
			"\t\t\tjnb\tjnbe\tjnc\tjne\tjng\r\n" +
			"\t\t\tjnge\tjnl\tjnle\tjno\tjnp\r\n" +
			"\t\t\tjns\tjnz\tjo\tjp\tjpe\r\n" +
			"\t\t\tjpo\tjs\tjz\tlahf\tlar\r\n" +
			"\t\t\tldmxcsr\tlds\tlea\tleave\tles\r\n" +
			"\t\t\tlfence\tlfs\tlgdt\tlgs\tlidt\r\n" +
			"\t\t\tlldt\tlmsw\tlock\tlods\tlodsb\r\n" +
			"\t\t\tlodsd\tlodsw\tloop\tloope\tloopne\r\n" +
			"\t\t\tloopnz\tloopz\tlsl\tlss\tltr\r\n" +
			"\t\t\tmaskmovdqu\tmaskmovq\tmaxpd\tmaxps\tmaxsd\r\n" +
			"\t\t\tmaxss\tmfence\tminpd\tminps\tminsd\r\n" +
			"\t\t\tminss\tmov\tmovapd\tmovaps\tmovd\r\n" +
			"\t\t\tmovdq2q\tmovdqa\tmovdqu\tmovhlps\tmovhpd\r\n" +
			"\t\t\tmovhps\tmovlhps\tmovlpd\tmovlps\tmovmskpd\r\n" +
			"\t\t\tmovmskps\tmovntdq\tmovnti\tmovntpd\tmovntps\r\n" +
			"\t\t\tmovntq\tmovq\tmovq2dq\tmovs\tmovsb\r\n" +
			"\t\t\tmovsd\tmovss\tmovsw\tmovsx\tmovupd\r\n" +
			"\t\t\tmovups\tmovzx\tmul\tmulpd\tmulps\r\n" +
			"\t\t\tmulsd\tmulss\tneg\tnop\tnot\r\n" +
			"\t\t\tor\torpd\torps\tout\touts\r\n" +
			"\t\t\toutsb\toutsd\toutsw\tpackssdw\tpacksswb\r\n" +
			"\t\t\tpackuswb\tpaddb\tpaddd\tpaddq\tpaddsb\r\n" +
			"\t\t\tpaddsw\tpaddusb\tpaddusw\tpaddw\tpand\r\n" +
			"\t\t\tpandn\tpavgb\tpavgw\tpcmpeqb\tpcmpeqd\r\n" +
			"\t\t\tpcmpeqw\tpcmpgtb\tpcmpgtd\tpcmpgtw\tpextrw\r\n" +
			"\t\t\tpinsrw\tpmaddwd\tpmaxsw\tpmaxub\tpminsw\r\n" +
			"\t\t\tpminub\tpmovmskb\tpmulhuw\tpmulhw\tpmullw\r\n" +
			"\t\t\tpmuludq\tpop\tpopa\tpopad\tpopf\r\n" +
			"\t\t\tpopfd\tpor\tprefetchnta\tprefetcht0\tprefetcht1\r\n" +
			"\t\t\tprefetcht2\tpsadbw\tpshufd\tpshufhw\tpshuflw\r\n" +
			"\t\t\tpshufw\tpslld\tpslldq\tpsllq\tpsllw\r\n" +
			"\t\t\tpsrad\tpsraw\tpsrld\tpsrldq\tpsrlq\r\n" +
			"\t\t\tpsrlw\tpsubb\tpsubd\tpsubq\tpsubsb\r\n" +
			"\t\t\tpsubsw\tpsubusb\tpsubusw\tpsubw\tpunpckhbw\r\n" +
			"\t\t\tpunpckhdq\tpunpckhqdq\tpunpckhwd\tpunpcklbw\tpunpckldq\r\n" +
			"\t\t\tpunpcklqdq\tpunpcklwd\tpush\tpusha\tpushad\r\n" +
			"\t\t\tpushf\tpushfd\tpxor\trcl\trcpps\r\n" +
			"\t\t\trcpss\trcr\trdmsr\trdpmc\trdtsc\r\n" +
			"\t\t\trep\trepe\trepne\trepnz\trepz\r\n" +
			"\t\t\tret\tretf\trol\tror\trsm\r\n" +
			"\t\t\trsqrtps\trsqrtss\tsahf\tsal\tsar\r\n" +
			"\t\t\tsbb\tscas\tscasb\tscasd\tscasw\r\n" +
			"\t\t\tseta\tsetae\tsetb\tsetbe\tsetc\r\n" +
			"\t\t\tsete\tsetg\tsetge\tsetl\tsetle\r\n" +
			"\t\t\tsetna\tsetnae\tsetnb\tsetnbe\tsetnc\r\n" +
			"\t\t\tsetne\tsetng\tsetnge\tsetnl\tsetnle\r\n" +
			"\t\t\tsetno\tsetnp\tsetns\tsetnz\tseto\r\n" +
			"\t\t\tsetp\tsetpe\tsetpo\tsets\tsetz\r\n" +
			"\t\t\tsfence\tsgdt\tshl\tshld\tshr\r\n" +
			"\t\t\tshrd\tshufpd\tshufps\tsidt\tsldt\r\n" +
			"\t\t\tsmsw\tsqrtpd\tsqrtps\tsqrtsd\tsqrtss\r\n" +
			"\t\t\tstc\tstd\tsti\tstmxcsr\tstos\r\n" +
			"\t\t\tstosb\tstosd\tstosw\tstr\tsub\r\n" +
			"\t\t\tsubpd\tsubps\tsubsd\tsubss\tsysenter\r\n" +
			"\t\t\tsysexit\ttest\tucomisd\tucomiss\tud2\r\n" +
			"\t\t\tunpckhpd\tunpckhps\tunpcklpd\tunpcklps\tverr\r\n" +
			"\t\t\tverw\twait\twbinvd\twrmsr\txadd\r\n" +
			"\t\t\txchg\txlat\txlatb\txor\txorpd\r\n" +
			"\t\t\txorps addsubpd\taddsubps\tfisttp\thaddpd\thaddps\r\n" +
			"\t\t\thsubpd\thsubps\tlddqu\tmonitor\tmovddup\r\n" +
			"\t\t\tmovshdup\tmovsldup\tmwait\tpavgusb\tpf2id\tpfacc\tpfadd\tpfcmpeq\r\n" +
			"\t\t\tpfcmpge\tpfcmpgt\tpfmax\tpfmin\tpfmul\r\n" +
			"\t\t\tpfnacc\tpfpnacc\tpfrcp\tpfrcpit1\tpfrcpit2\r\n" +
			"\t\t\tpfrsqit1\tpfrsqrt\tpfsub\tpfsubr\tpi2fd\r\n" +
			"\t\t\tpmulhrw\tpswapd")
			.Split(new char[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);

		/// <summary>
		/// Lookup copy of AssemblyInstructions with the default case-sensitive comparer, so EAX
		/// matches but eax does not, and lower-case entries such as di and dl sit beside the
		/// upper-case DI and DL as separate items.
		/// </summary>
		public static readonly HashSet<string> AssemblyInstructionsSet = new HashSet<string>(AssemblyInstructions);

		/// <summary>
		/// Full reserved-word list, including the modifiers, the basic type names and the attribute
		/// names without their @; ReservedKeywordsWithoutTypes at the bottom is cut from it.
		/// </summary>
		public static readonly string[] ReservedKeywords = new string[]
		{
			"abstract", "alias", "align", "asm", "assert", "auto",  "body", "bool",
			"break", "byte", "case", "cast", "catch", "cdouble", "cent", "cfloat", "char",
			"class", "const", "continue", "creal", "dchar", "debug", "default",
			"delegate", "delete", "deprecated", "disable", "do", "double", "else",
			"enum", "export", "extern", "false", "final", "finally", "float",
			"for", "foreach", "foreach_reverse", "function", "goto", "idouble",
			"if", "ifloat", "immutable", "import", "in", "inout", "int",
			"interface", "invariant", "ireal", "is", "lazy", "long", "macro", "mixin",
			"module", "new", "nothrow", "null", "out", "override", "package", "pragma",
			"private", "property", "protected", "public", "pure", "real", "ref",
			"return", "safe", "scope", "shared", "short", "static",
			"struct", "super", "switch", "system", "synchronized", "template",
			"this", "throw", "true", "trusted", "try", "typedef", "typeid", "typeof",
			"ubyte", "ucent", "uint", "ulong", "union", "unittest", "ushort", "version",
			"void", "volatile", "wchar", "while", "with", "__FILE__", "__LINE__",
			"__gshared", "__thread", "__traits"
		};

		/// <summary>
		/// Words treated as declaration modifiers; version is in this list and also in
		/// ImplicitScopeKeywords, so one token can fall into several categories.
		/// </summary>
		public static readonly string[] Modifiers = new string[]
		{
			"abstract", "align", "const", "debug", "deprecated", "export", "extern",
			"final", "immutable", "in", "inout", "lazy", "nothrow", "out", "override",
			"package", "private", "protected", "public", "pure", "ref", "scope",
			"shared", "static", "synchronized", "version", "volatile", 
			"__gshared", "__thread"
		};

		public static readonly HashSet<string> ModifiersSet = new HashSet<string>(Modifiers);

		/// <summary>
		/// Attribute names with their leading @; AttributesSetNoPrefix drops the first character,
		/// so every entry here must keep that @ to map to its bare name.
		/// </summary>
		public static readonly string[] Attributes = new string[]
		{
			"@safe", "@trusted", "@property", "@disable", "@system"
		};

		/// <summary>
		/// Operator tokens covering assignment forms, arithmetic, bitwise, shift, comparison,
		/// increment and range; unlike Symbols it holds [] as one token and includes ^^=, and it
		/// has no punctuation such as braces or commas.
		/// </summary>
		public static readonly string[] Operators = new string[]
		{
			"=",
			"+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "~=",
			"<<=", ">>=", ">>>=", "^^=",
			"-", "+", "~", "*", "/", "%", "^^",
			"&", "++", "--", "..", "[]", "|", "^", "<<", ">>", ">>>",
			"==", "!=", "<", "<=", ">", ">="
		};
		
		/// <summary>
		/// Punctuation and operator spellings as single tokens; their order has no effect on
		/// lookups, since SymbolsSets is a hash set built from this array.
		/// </summary>
		public static readonly string[] Symbols = new string[]{
			"/" ,
			"/=" ,
			"." ,
			".." ,
			"..." ,
			"&" ,
			"&=" ,
			"&&" ,
			"|" ,
			"|=" ,
			"||" ,
			"-" ,
			"-=" ,
			"--" ,
			"+" ,
			"+=" ,
			"++" ,
			"<" ,
			"<=" ,
			"<<" ,
			"<<=" ,
			"<>" ,
			"<>=" ,
			">" ,
			">=" ,
			">>=" ,
			">>>=" ,
			">>" ,
			">>>" ,
			"!" ,
			"!=" ,
			"!<>" ,
			"!<>=" ,
			"!<" ,
			"!<=" ,
			"!>" ,
			"!>=" ,
			"(" ,
			")" ,
			"[" ,
			"]" ,
			"{" ,
			"}" ,
			"?" ,
			"," ,
			";" ,
			":" ,
			"$" ,
			"=" ,
			"==" ,
			"*" ,
			"*=" ,
			"%" ,
			"%=" ,
			"^" ,
			"^=" ,
			"~" ,
			"~=" ,
			"@" ,
			"`" ,
			"^^"
		};

		/// <summary>
		/// Ten words kept only as a set; version appears here and in Modifiers alike.
		/// </summary>
		public static readonly HashSet<string> ImplicitScopeKeywords = new HashSet<string> ()
		{
			"asm", "do", "else", "for", "foreach", "foreach_reverse", "if", "while", "with", "version"
		};

		/// <summary>
		/// Names counted as basic types, including auto, delegate, function and typeof; every word
		/// here is removed from ReservedKeywordsWithoutTypes.
		/// </summary>
		public static readonly string[] BasicTypes = new string[]
		{
			"auto",
			"bool",
			"byte",
			"cdouble",
			"cent",
			"cfloat",
			"char",
			"creal",
			"delegate",
			"dchar",
			"double",
			"float",
			"function",
			"idouble",
			"ifloat",
			"int",
			"ireal",
			"long",
			"real",
			"short",
			"typeof",
			"ubyte",
			"ucent",
			"uint",
			"ulong",
			"ushort",
			"void",
			"wchar"
		};

		/// <summary>
		/// Must stay below Symbols so the array exists before this copy is built.
		/// </summary>
		public static readonly HashSet<string> SymbolsSets = new HashSet<string>(Symbols);

		public static readonly HashSet<string> KeywordsNoModifiersOrTypesSet = new HashSet<string>(KeywordsNoModifiersOrTypes);

		public static readonly HashSet<string> ReservedKeywordsSet = new HashSet<string>(ReservedKeywords);

		public static readonly HashSet<string> AttributesSet = new HashSet<string>(Attributes);

		/// <summary>
		/// Drops the first character of each attribute, giving safe, trusted, property, disable and
		/// system, which match the bare words in ReservedKeywords.
		/// </summary>
		public static readonly HashSet<string> AttributesSetNoPrefix = new HashSet<string>(Attributes.Select(c => c.Substring(1)));

		public static readonly HashSet<string> OperatorsSet = new HashSet<string>(Operators);

		public static readonly HashSet<string> BasicTypesSet = new HashSet<string>(BasicTypes);

		/// <summary>
		/// Copies ReservedKeywords and removes every word found in BasicTypesSet, keeping the
		/// original order; for example auto, bool and byte go while abstract, alias and align
		/// remain. It reads BasicTypesSet, so it only works when called from an initializer placed
		/// below that field.
		/// </summary>
		private static string[] GenerateReservedNoKeywords()
		{
			List<string> list = ReservedKeywords.ToList<string> ();
			list.RemoveAll (c => BasicTypesSet.Contains (c));
			return list.ToArray();
		}

		/// <summary>
		/// Sits below BasicTypesSet and ReservedKeywords so both are ready when
		/// GenerateReservedNoKeywords runs; modifiers such as const stay in the result.
		/// </summary>
		public static readonly string[] ReservedKeywordsWithoutTypes = GenerateReservedNoKeywords();
		public static readonly HashSet<string> ReservedKeywordsWithoutTypesSet = new HashSet<string>(ReservedKeywordsWithoutTypes);
	}
}

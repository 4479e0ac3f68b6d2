/*
 * Image identifiers for import, keyword and declaration kinds; the values after the keyword
 * entries rise in steps of ten.
 */
using System;

namespace Calvenex.VSDP.EditorExtensions
{
	public enum ImageNames
	{
		FolderImport = 0,
		SourceImport = 1,
		DefinitionImport = 2,
		KeywordModule = 3,
		KeywordOperator = 4,
		KeywordTemplate = 5,
		Alias = 10,
		Class = 20,
		Variable = 30,
		Method = 40,
		Constant = 50,
		Enum = 60,
		Interface = 70,
		Struct = 80,
		Union = 90,
		Property = 100
	}
}

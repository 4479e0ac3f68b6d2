module %FullModuleName%;

%StandardImports%

enum %ClassName% %BaseClassList%
{
	None
}

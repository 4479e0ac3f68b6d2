module %FullModuleName%;

%StandardImports%

struct %ClassName%
{
}

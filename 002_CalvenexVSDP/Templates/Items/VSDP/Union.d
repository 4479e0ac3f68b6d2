module %FullModuleName%;

%StandardImports%

union %ClassName%
{
}

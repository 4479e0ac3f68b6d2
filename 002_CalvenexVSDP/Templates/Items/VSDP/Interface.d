module %FullModuleName%;

%StandardImports%

interface %ClassName% %BaseClassList%
{
}

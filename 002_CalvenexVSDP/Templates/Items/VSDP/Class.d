module %FullModuleName%;

%StandardImports%

class %ClassName% %BaseClassList%
{
}

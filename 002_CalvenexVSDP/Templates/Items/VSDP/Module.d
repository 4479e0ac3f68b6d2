module %FullModuleName%;

%StandardImports%

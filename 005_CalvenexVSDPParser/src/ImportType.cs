/*
 * Because no values are set explicitly, the default ImportType is Implicit.
 */
using PackageUtils;

namespace Calvenex.VSDP.Parser
{
	public enum ImportType
	{
		Implicit,
		Explicit,
		Selective
	}
}

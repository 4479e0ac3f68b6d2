/*
 * Declares what a template-capable declaration exposes: whether it is a template, and its
 * parameters.
 */
namespace Calvenex.VSDP.Parser
{
	public interface
	 ITemplated
	{
		bool IsTemplate { get; }
		TemplateParameters TemplateParameters { get; }
	}
}

/*
 * Adds a lookup by both key and function name to IVariableResolver, plus SupportFunction.
 */
namespace Privitix.Text
{
    public interface IFunctionVariableResolver: IVariableResolver
    {
        TemplateVariable this[string key, string strFunction]
        {
            get;
        }

        bool SupportFunction(string func);
    }
}

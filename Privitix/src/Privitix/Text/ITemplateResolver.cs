using System;
using System.Collections.Generic;

namespace Privitix.Text
{
    /// <summary>
    /// Template resolver interface.
    /// </summary>
    public interface ITemplateResolver
    {
        /// <summary>
        /// Resolves a variable.
        /// </summary>
        /// <param name="p">The instance requesting the resolve.</param>
        /// <param name="strVariable">Name of the variable.</param>
        /// <returns><see cref="TemplateVariable"/></returns>
        TemplateVariable Resolve(TemplateParser p, String strVariable);
        /// <summary>
        /// Gets a list of the supported variables of this instance.
        /// </summary>
        List<TemplateVariable> SupportedVariables { get; }
    }
}

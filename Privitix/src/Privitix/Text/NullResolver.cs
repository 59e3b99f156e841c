#region Using Directives...

using System.Collections.Generic;

#endregion
namespace Privitix.Text {
    #region NullResolver...

    /// <summary>
    /// Resolves nothing; it contains no keys.
    /// </summary>
    class NullResolver : IVariableResolver
    {
        #region IVariableResolver Members

        /// <summary>
        /// The NullResolver will always throw a KeyNotFoundException via an indexer.  See IVariableResolver for an indexer description.
        /// </summary>
        /// <param name="s">Ignored parameter</param>
        /// <returns>TemplateVariable object</returns>
        /// <exception cref="KeyNotFoundException"/>
        public TemplateVariable this[string s]
        {
            get {
                throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// The NullResolver will always return false for ContainsKey. See IVariableResolver for a ContainsKey description.
        /// </summary>
        /// <param name="key"></param>
        /// <returns>A boolean value indicating if the key exists</returns>
        public bool ContainsKey(string key)
        {
            // Because this is always false, callers that check ContainsKey first never reach the
            // throwing indexer.
            return false;
        }

        #endregion

    }

    #endregion
}

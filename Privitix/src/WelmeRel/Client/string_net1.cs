/*
 * Returns true when a string is null or equal to string.Empty.
 */
namespace WelmeRel.Client
{
    internal class string_net1
    {
        #region Not .NET 1.1 - methods
        internal static bool IsNullOrEmpty(string str)
        {
            return str == null || str == string.Empty;
        }
        #endregion
    }
}

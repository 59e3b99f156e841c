namespace Privitix.Geo
{
	/// <summary>
	/// Represents an exception that is thrown if there is an error with regards to a specified argument
	/// to a geo-operation.
	/// </summary>
	public class GeoArgumentException : System.ArgumentException
	{
		/// <summary>
		/// Only code in this assembly can raise it. To callers it is still an ArgumentException.
		/// </summary>
		internal GeoArgumentException(string message) : base(message){} 
	}
}

using System;
namespace Privitix.Nmea.Command
{
	/// <summary>
	/// Target of the #CACHE command: Clear empties it, Remove drops the response stored under one
	/// key.
	/// </summary>
	public interface ICache
	{
		void Clear();
		void Remove(string strKey);
	}

	/// <summary>
	/// Cache actions for #CACHE command.
	/// </summary>
	[Flags]
	public enum ICacheAction
	{
		/// <summary>
		/// Clear the cache.
		/// </summary>
		CLEAR = 0x00,

		/// <summary>
		/// Remove a cached response.
		/// </summary>
		REMOVE = 0x01
	}
}

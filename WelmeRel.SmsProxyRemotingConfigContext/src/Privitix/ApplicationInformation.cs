/*
 * Exposes the application's version number as a constant string.
 */
using System;

namespace Privitix
{
	public static class ApplicationInformation
	{
        public const string Version = "3.0.0.2583";
   }
}

/*
 * Exposes one fixed version string as a compile-time constant.
 */
using System;

namespace Privitix
{
	public static class ApplicationInformation
	{
        public const string Version = "3.0.0.2583";
    }
}

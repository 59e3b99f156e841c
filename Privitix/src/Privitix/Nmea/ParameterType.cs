/*
 * Two parameter kinds: Inline (0) and Nmea (1).
 */
namespace Privitix.Nmea
{
	public enum ParameterType
	{
		Inline = 0x00,
		Nmea = 0x01
	}
}

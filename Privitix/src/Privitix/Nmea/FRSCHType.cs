/*
 * Kinds of FRSCH entry: column names, column types, or Unknown (-1).
 */
namespace Privitix.Nmea
{
	public enum FRSCHType
	{
		Unknown = -1,
		ColumnNames = 0x00,
		ColumnTypes = 0x01
	}
}

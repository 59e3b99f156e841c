/*
 * Emulates an unsigned right shift on int and long, and converts between sbyte and byte arrays
 * element by element, keeping each bit pattern; a null array gives null.
 */
using System;

public static class SupportClass
{
  // *******************************
  // URShift - triple bit shift right
  // *******************************
  public static int URShift(int number, int bits)
  {
    // For a negative number, ~bits masked to five bits is 31 - bits, so 2 << ~bits adds 2^(32 -
    // bits) and clears the sign fill: -1 shifted by 28 gives -1 + 16 = 15.
    if (number >= 0) return number >> bits;
    else return (number >> bits) + (2 << ~bits);
  }

  public static int URShift(int number, long bits)
  {
    return URShift(number, (int)bits);
  }

  public static long URShift(long number, int bits)
  {
    // Same method as the int version, with the count masked to six bits, so 2^(64 - bits) is
    // added.
    if (number >= 0) return number >> bits;
    else return (number >> bits) + (2L << ~bits);
  }

  public static long URShift(long number, long bits)
  {
    return URShift(number, (int)bits);
  }
  

     // ******************************
     // ** SByte Array / Byte Array **
     // ******************************
  public static byte[] ToByteArray(sbyte[] sbyteArray)
  {
    byte[] byteArray = null;
    if (sbyteArray != null)
    {
      byteArray = new byte[sbyteArray.Length];
      for(int index=0; index < sbyteArray.Length; index++)
        byteArray[index] = (byte) sbyteArray[index];
    }
    return byteArray;
  }

  public static sbyte[] ToSByteArray(byte[] byteArray)
  {
    sbyte[] sbyteArray = null;
    if (byteArray != null)
      {
      sbyteArray = new sbyte[byteArray.Length];
      for(int index=0; index < byteArray.Length; index++)
        sbyteArray[index] = (sbyte) byteArray[index];
      }
    return sbyteArray;
  }
}

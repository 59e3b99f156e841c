// Stand-in for the information elements of the third-party pduUtils GSM 03.40 library (no
// registry serves it). Written from GSM 03.40 9.2.3.24: the user data header elements the
// project uses, concatenation (8- and 16-bit reference) and application port addressing
// (8- and 16-bit ports).
using System;

namespace org.ajwcc.pduUtils.gsm3040.ie
{
    /// <summary>One element of a user data header: its identifier (IEI) and its data octets.</summary>
    public class InformationElement
    {
        public InformationElement(int identifier, sbyte[] data)
        {
            Identifier = identifier;
            Data = data;
        }

        public int Identifier { get; private set; }
        public sbyte[] Data { get; private set; }

        /// <summary>The element as it is written in the header: IEI, length, data.</summary>
        public int Length { get { return 2 + Data.Length; } }

        internal int Octet(int i)
        {
            return Data[i] & 0xFF;
        }

        public override string ToString()
        {
            return string.Format("IE[{0:X2}]: {1}", Identifier, PduUtils.bytesToPdu(Data));
        }
    }

    /// <summary>Concatenated short message, IEI 0x00 (8-bit reference) or 0x08 (16-bit reference).</summary>
    public class ConcatInformationElement : InformationElement
    {
        public const int CONCAT_8BIT_REF = 0x00;
        public const int CONCAT_16BIT_REF = 0x08;

        public ConcatInformationElement(int identifier, sbyte[] data) : base(identifier, data) { }

        public int MpRefNo
        {
            get { return Identifier == CONCAT_16BIT_REF ? (Octet(0) << 8) | Octet(1) : Octet(0); }
        }

        public int MpMaxNo
        {
            get { return Octet(Identifier == CONCAT_16BIT_REF ? 2 : 1); }
        }

        public int MpSeqNo
        {
            get { return Octet(Identifier == CONCAT_16BIT_REF ? 3 : 2); }
        }
    }

    /// <summary>Application port addressing, IEI 0x04 (8-bit ports) or 0x05 (16-bit ports): destination first.</summary>
    public class PortInformationElement : InformationElement
    {
        public const int PORT_8BIT = 0x04;
        public const int PORT_16BIT = 0x05;

        public PortInformationElement(int identifier, sbyte[] data) : base(identifier, data) { }

        public int DestPort
        {
            get { return Identifier == PORT_16BIT ? (Octet(0) << 8) | Octet(1) : Octet(0); }
        }

        public int SrcPort
        {
            get { return Identifier == PORT_16BIT ? (Octet(2) << 8) | Octet(3) : Octet(1); }
        }
    }

    public static class InformationElementFactory
    {
        /// <summary>Builds the element of the right class for an identifier read from a header.</summary>
        public static InformationElement createInformationElement(int identifier, sbyte[] data)
        {
            if ((identifier == ConcatInformationElement.CONCAT_8BIT_REF && data.Length == 3)
                || (identifier == ConcatInformationElement.CONCAT_16BIT_REF && data.Length == 4))
                return new ConcatInformationElement(identifier, data);
            if ((identifier == PortInformationElement.PORT_8BIT && data.Length == 2)
                || (identifier == PortInformationElement.PORT_16BIT && data.Length == 4))
                return new PortInformationElement(identifier, data);
            return new InformationElement(identifier, data);
        }

        /// <summary>Concatenation element; the 16-bit form is used when the reference does not fit one octet.</summary>
        public static ConcatInformationElement generateConcatInfo(int mpRefNo, int maxNo, int seqNo)
        {
            if (mpRefNo > 0xFF)
                return new ConcatInformationElement(ConcatInformationElement.CONCAT_16BIT_REF,
                    new sbyte[] { (sbyte)(mpRefNo >> 8), (sbyte)mpRefNo, (sbyte)maxNo, (sbyte)seqNo });
            return new ConcatInformationElement(ConcatInformationElement.CONCAT_8BIT_REF,
                new sbyte[] { (sbyte)mpRefNo, (sbyte)maxNo, (sbyte)seqNo });
        }

        /// <summary>Port addressing element; the 8-bit form is used when both ports fit one octet.</summary>
        public static PortInformationElement generatePortInfo(int destPort, int srcPort)
        {
            if (destPort <= 0xFF && srcPort <= 0xFF)
                return new PortInformationElement(PortInformationElement.PORT_8BIT,
                    new sbyte[] { (sbyte)destPort, (sbyte)srcPort });
            return new PortInformationElement(PortInformationElement.PORT_16BIT,
                new sbyte[] { (sbyte)(destPort >> 8), (sbyte)destPort, (sbyte)(srcPort >> 8), (sbyte)srcPort });
        }
    }
}

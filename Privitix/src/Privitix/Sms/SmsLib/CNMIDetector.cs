using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Privitix.Sms.SmsLib
{
    /// <summary>
    /// Chooses the new message indication settings (AT+CNMI=mode,mt,bm,ds,bfr) from the values
    /// the modem lists in its reply to AT+CNMI=?, for example
    /// "+CNMI: (0-3),(0-3),(0,2),(0-2),(0,1)". Messages and status reports must stay stored in the
    /// modem, because they are read from its memory; only the short +CMTI/+CDSI notices may come
    /// to the terminal, and GetResponse skips those.
    /// </summary>
    internal class CNMIDetector
    {
        // Preferred values per parameter, best first. Mode: forward indications (buffer them
        // while the link is busy). Mt: store and notify with +CMTI, else store silently. Bm: no
        // cell broadcasts. Ds: store status reports and notify with +CDSI, else none. Bfr: flush
        // the buffered indications.
        private static readonly int[][] ms_arrPreferred = new int[][] {
            new int[] { 2, 1, 3, 0 },
            new int[] { 1, 0 },
            new int[] { 0 },
            new int[] { 2, 0 },
            new int[] { 0, 1 }
        };

        private readonly string[] m_arrValues;

        private CNMIDetector(string[] arrValues)
        {
            m_arrValues = arrValues;
        }

        /// <summary>
        /// The chosen mode; "0" means the indications stay buffered in the modem.
        /// </summary>
        public string Mode
        {
            get { return m_arrValues[0]; }
        }

        public string GetATCommand()
        {
            // Parameters without an acceptable value are left empty, so the modem keeps its own
            // setting for them; empty ones at the end are dropped.
            int iCount = m_arrValues.Length;
            while( iCount > 2 && m_arrValues[iCount-1].Length == 0 )
                iCount--;

            return "AT+CNMI=" + String.Join(",", m_arrValues, 0, iCount);
        }

        /// <summary>
        /// Throws when the reply lists no values (an error, a busy modem) or when the modem offers
        /// no acceptable mode or mt.
        /// </summary>
        public static CNMIDetector Detect(string strCnmiTestResponse)
        {
            if( strCnmiTestResponse == null || strCnmiTestResponse.IndexOf("+CNMI:") < 0 )
                throw new Exception("No +CNMI values in response: " + strCnmiTestResponse);

            MatchCollection groups = new Regex(@"\(([^)]*)\)").Matches(strCnmiTestResponse);
            if( groups.Count < 2 )
                throw new Exception("Too few +CNMI parameters in response: " + strCnmiTestResponse);

            int iCount = Math.Min(groups.Count, ms_arrPreferred.Length);
            string[] arrValues = new string[iCount];

            for(int i=0; i < iCount; i++)
            {
                List<int> supported = ms_ParseValues(groups[i].Groups[1].Value);

                arrValues[i] = "";
                foreach(int iValue in ms_arrPreferred[i])
                {
                    if( supported.Contains(iValue) )
                    {
                        arrValues[i] = iValue.ToString();
                        break;
                    }
                }

                if( i < 2 && arrValues[i].Length == 0 )
                    throw new Exception("No usable +CNMI " + (i == 0 ? "mode" : "mt") + " in response: " + strCnmiTestResponse);
            }

            return new CNMIDetector(arrValues);
        }

        // "0-3" or "0,2" or a mix of both, e.g. "0,2-3"
        private static List<int> ms_ParseValues(string strValues)
        {
            List<int> values = new List<int>();

            foreach(string strItem in strValues.Split(','))
            {
                string[] arrRange = strItem.Trim().Split('-');
                int iFrom, iTo;

                if( !int.TryParse(arrRange[0], out iFrom) )
                    continue;
                if( arrRange.Length < 2 || !int.TryParse(arrRange[1], out iTo) )
                    iTo = iFrom;

                for(int iValue = iFrom; iValue <= iTo; iValue++)
                    values.Add(iValue);
            }
            return values;
        }
    }
}

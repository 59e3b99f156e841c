/*
 * Drives a GSM modem over a serial stream with AT commands to start it up and to list, read,
 * delete and send SMS messages in PDU or text mode. Commands go through SendATCommand, which
 * writes a line and blocks in GetResponse until a terminator matches; GetResponse stores a numeric
 * outcome in the shared LastError, which most callers check right after. Connect prepares the
 * modem and fills StorageLocations, which the readers walk store by store, while
 * Settings.PROTOCOL_MODE picks the PDU or text variant of each operation. All state is static,
 * including the CNMI detector cache, pending multi-part fragments and the outgoing reference
 * number.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using org.ajwcc.pduUtils.gsm3040;   //pdu conversion number 
using NLog;

namespace Privitix.Sms.SmsLib
{
    /// <summary>
    /// Summary description for ATIO.
    /// </summary>
    [Serializable]
    public static class ATIO
    {
        private static NLog.Logger m_nlog = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Outcome code of the last reply read by GetResponse, as produced by
        /// ms_ParseResponseErrorCode: 0 for OK, 5000 plus the number for +CME ERROR, 6000 plus the
        /// number for +CMS ERROR, 9000 for a plain error, 10000 for a reply with neither OK nor an
        /// error, and -1 while a read is still in progress. It is shared by every caller, so it
        /// must be read before the next command overwrites it.
        /// </summary>
        static private int ms_iLastError = 0;

        public static int LastError
        {
            get { return ms_iLastError; }
            set { ms_iLastError = value; }
        }

        /// <summary>
        /// The Smsc number. When sending PDU Messages that where
        /// created with the PDU class, this property has to be set
        /// to your service Centers number (typically in international format).
        /// </summary>
        public static string SmscNumber = "";

        public static string CustomInitString = null;
        
        /// <summary>
        /// Splits a LastError code into thousands and remainder. For example, 5010 gives high part
        /// 5 and low part 10, so the text comes from GsmErrors.GetCmeError(10) with a "CME Error:
        /// 10 - " prefix, and 6500 goes to GetCmsError(500). A code of 9000 gets the no-carrier
        /// text. 10000 (high part 10), and any CME or CMS number that GsmErrors has no text for,
        /// fall through to "Error: unknown".
        /// </summary>
        public static string GetErrorText(int iErrorCode)
        {
            if(iErrorCode == 0)
                return "OK";
            else if( iErrorCode == -1 )
                return "Invalid or empty response";
            else
            {
                int iErrHi = iErrorCode / 1000;

                if( iErrHi == 5 )
                {
                    int iErrLow = iErrorCode % 1000;

                    string strText = GsmErrors.GetCmeError(iErrLow);

                    if(strText != null)
                        return "CME Error: " + iErrLow + " - " + strText;
                }
                else if( iErrHi == 6 )
                {
                    int iErrLow = iErrorCode % 1000;

                    string strText = GsmErrors.GetCmsError(iErrLow);

                    if(strText != null)
                        return "CMS Error: " + iErrLow + " - " + strText;
                }
                else if( iErrHi == 9 )
                    return "Error: Possibly no carrier or dialtone";

                return "Error: unknown";
            }
        }


        /// <summary>
        /// Appends the carriage return that ends an AT command line, then blocks until GetResponse
        /// sees a terminator. The returned text has blank lines dropped and every line ended by a
        /// single '\n'. LastError is set as a side effect, and that is how most wrappers below
        /// judge success while ignoring the returned text.
        /// </summary>
        public static string SendATCommand(Stream stream, string strAtCommand)
        {
            SerialIO.Write(stream, strAtCommand + "\r");

            string retValue = GetResponse(stream);
            m_nlog.Debug("SendATCommand {0} response {1}", strAtCommand, retValue);
            return retValue;
        }

        /// <summary>
        /// Pauses for SERIAL_CLEAR_WAIT first, so that late bytes of a reply have arrived before
        /// SerialIO.Clear discards them. Callers use it after commands whose reply must not be
        /// picked up by a later GetResponse.
        /// </summary>
        public static void ClearBuffer(Stream stream)
        {
            Thread.Sleep( Settings.SERIAL_CLEAR_WAIT );

            SerialIO.Clear( stream );
        }

        /// <summary>
        /// Writes ESC, then the +++ escape sequence, then ATZ, pausing AT_WAIT after each, and
        /// finally discards whatever came back. ESC cancels message entry after an AT+CMGS prompt,
        /// and +++ is the usual escape from data mode to command mode. No reply is parsed, so
        /// LastError is left as it was.
        /// </summary>
        public static void Reset(Stream stream)
        {            
            SerialIO.Write(stream, "\x1b");
            Thread.Sleep( Settings.AT_WAIT );
            SerialIO.Write(stream, "+++");
            Thread.Sleep( Settings.AT_WAIT );
            SerialIO.Write(stream, "ATZ");
            Thread.Sleep( Settings.AT_WAIT );
            
            ClearBuffer(stream);
        }

        /// <summary>
        /// Sends a complete ATZ command line and only waits; its reply is not read here. In
        /// Connect, that reply is discarded by the ClearBuffer inside the EchoOff that follows.
        /// </summary>
        public static void Sync(Stream stream)
        {
            SerialIO.Write(stream, "ATZ\r");
            Thread.Sleep( Settings.AT_WAIT );
        }


        /// <summary>
        /// With echo off, replies no longer begin with the command text, and IsAlive treats an
        /// echoed "AT" line as failure. The reply is thrown away by ClearBuffer rather than read
        /// through GetResponse, so LastError keeps its previous value.
        /// </summary>
        public static void EchoOff(Stream stream)
        {
            SerialIO.Write(stream, "ATE0\r");
            Thread.Sleep( Settings.AT_WAIT );
            ClearBuffer(stream);
        }

        /// <summary>
        /// Mirror of EchoOff using ATE1; the reply is likewise discarded and LastError is not
        /// updated.
        /// </summary>
        public static void EchoOn(Stream stream)
        {
            SerialIO.Write(stream, "ATE1\r");
            Thread.Sleep( Settings.AT_WAIT );
            ClearBuffer(stream);
        }


        //
        // INIT
        //---------------------------------------
        public static void Init(Stream stream)
        {
            //Caller-Id
            SendATCommand(stream, "AT+CLIP=1");

            // AT+CLIP=1 above turns on caller-number reporting, and AT+COPS=0 requests automatic
            // operator selection. Both replies are read but not checked, so after Init LastError
            // reflects only the COPS command.
            SendATCommand(stream, "AT+COPS=0");
        }



        //----------
        // SIM
        //----------
        public static bool IsAlive(Stream stream)
        {
            string strReply = SendATCommand(stream, "AT");

            // If the reply still contains the echoed "AT" line (GetResponse ends each line with
            // '\n'), echo is on, and that counts as not alive even when the command succeeded.
            if(strReply.IndexOf("AT\n") == -1)
                return ATIO.LastError == 0;

            return false;	
        }


        /// <summary>
        /// The PIN is placed between quotes exactly as given, and success is judged only by
        /// LastError being 0 after the reply.
        /// </summary>
        public static bool EnterPin(Stream stream, string strPin)
        {
            SendATCommand(stream, "AT+CPIN=\"" + strPin + "\"");
            return ATIO.LastError == 0;
        }


        /// <summary>
        /// AT+CMEE=1 makes the modem report numeric +CME ERROR codes instead of a bare ERROR. This
        /// lets ms_ParseResponseErrorCode produce the 5000-range codes that GetErrorText can
        /// explain.
        /// </summary>
        public static bool SetVerboseErrors(Stream stream)
        {
            SendATCommand(stream, "AT+CMEE=1");
            return ATIO.LastError == 0;
        }

        /// <summary>
        /// AT+CMGF=0 selects PDU mode, in which AT+CMGL and AT+CMGR return hex PDU lines and
        /// AT+CMGS expects an octet count; ReadMessagesPDU and SendMessagePDU depend on this mode.
        /// </summary>
        public static bool SetPduProtocol(Stream stream)
        {
            SendATCommand(stream, "AT+CMGF=0");
            return ATIO.LastError == 0;
            
        }

        /// <summary>
        /// Selects text mode with AT+CMGF=1 and only then sets the 8859-1 character set with
        /// AT+CSCS. If the mode switch fails, the charset command is never sent and false is
        /// returned. True requires both commands to end with LastError 0.
        /// </summary>
        public static bool SetTextProtocol(Stream stream)
        {
            SendATCommand(stream, "AT+CMGF=1");

            if(ATIO.LastError == 0)
            {
                SendATCommand(stream, "AT+CSCS=\"8859-1\"");
                return ATIO.LastError == 0;
            }

            return false;
        }

        /// <summary>
        /// Returns the raw AT+CPIN? reply, which WaitForSimStatus searches for words such as READY,
        /// SIM PIN or SIM PUK.
        /// </summary>
        public static string GetSimStatus(Stream stream)
        {
            return SendATCommand(stream, "AT+CPIN?");
        }


        /// <summary>
        /// Returns the raw AT+CREG? reply, from which ms_ParseNetworkRegistrationCode extracts the
        /// status.
        /// </summary>
        public static string GetNetworkRegistration(Stream stream)
        {
            return SendATCommand(stream, "AT+CREG?");
        }


        /* Return values
         * 
         * 0 = not registrered, donoter searching
         * 1 = registertred, home network
         * 2 = not registrered, but searching
         * 3 = rejecttred
         * 4 = unknown
         * 5 = registered, roaming
         * -2 = Try again 
         */
        public static int ms_ParseNetworkRegistrationCode(string strResponse)
        {
            
            // Any ERROR in the reply maps to -2 before parsing. Otherwise whitespace, an OK line
            // and the +CREG: prefix are deleted, and the second comma-separated field is the
            // status: "+CREG: 0,1\nOK\n" becomes "0,1" and yields 1. Int32.TryParse sets result to
            // 0 when the field is not a number, so an unreadable status comes back as 0, not -1.
            if( strResponse.IndexOf("ERROR") >= 0 )
                return -2;
            
            // remove " OK "  and "+CREG:" and replace with empty string
            Regex rxCleanLine = new Regex(@"(\s+OK\s+|\s+|\+CREG:)");
            strResponse = rxCleanLine.Replace(strResponse, "");

            // split the string at the comma
            string[] arrTokens = strResponse.Split(new char[]{','});
            int result = -1;
            Int32.TryParse(arrTokens[1], out result);
            return result;
        }


        /// <summary>
        /// Polls AT+CREG? until the modem reports home (1) or roaming (5) registration, then
        /// returns true. Status 2 (searching) is the only one that loops: it sleeps AT_WAIT_NETWORK
        /// between tries and gives up with false after NETWORK_REGISTRATION_RETRIES polls. An ERROR
        /// reply (-2) returns false at once, while 0, 3, 4 and any other value throw; Connect
        /// catches and logs these exceptions.
        /// </summary>
        public static bool WaitForNetworkRegistration(Stream stream)
        {
            var counter = 0;

            while(true)
            {
                counter++;

                var networkRegistrationResponse = GetNetworkRegistration(stream);
              
                var info = ms_ParseNetworkRegistrationCode(networkRegistrationResponse);
                switch(info)
                {
                    case 0:
                        m_nlog.Error("GSM: Auto-registration disabled!");
                        throw new Exception("GSM Network Auto-Registration disabled!");
                    case 1:
                        m_nlog.Info("GSM: Registered to home network.");
                        return true;
                    case 2:
                        m_nlog.Warn("GSM: Not registered, searching for network...");
                        break;
                    case 3:
                        m_nlog.Warn("GSM: Network registration denied!");
                        throw new Exception("GSM Network Registration denied!");
                    case 4:
                        m_nlog.Error("GSM: Unknown registration error! ("+networkRegistrationResponse+")");
                        throw new Exception("GSM Network Registration error!");
                    case 5:
                        m_nlog.Info("GSM: Registered to foreign network (roaming).");
                        return true;
                    case -2:
                        m_nlog.Error("GetNetworkRegistration: Error in response from modem ("+networkRegistrationResponse+")");
                        return false;
                    default:
                        m_nlog.Warn("GSM: Invalid CREG response ("+networkRegistrationResponse+")");
                        throw new Exception("GSM: Invalid CREG response.");
                }

                //break
                if(counter >= Settings.NETWORK_REGISTRATION_RETRIES)
                {
                    m_nlog.Error("WaitForNetworkRegistration. Max number of retries reached, aborting.");
                    return false;
                }

                //sleep
                Thread.Sleep(Settings.AT_WAIT_NETWORK);	
            }
        }

        /// <summary>
        /// Returns the CNMI detector cached by the last successful detection in SetIndications,
        /// running detection first when nothing is cached. It can still return null when every
        /// detection attempt fails; Connect reads its Mode only after SetIndications has returned
        /// true.
        /// </summary>
        internal static CNMIDetector GetIndications(Stream stream)
        {
            if( ATIO.ms_cnmiDetector != null )
                return ATIO.ms_cnmiDetector;

            ATIO.SetIndications(stream);
            return ATIO.ms_cnmiDetector;
        }

        /// <summary>
        /// Rebuilds StorageLocations from two queries: AT+CPMS? for the memories currently in use,
        /// parsed by ms_ParseStorageLocations1, then AT+CPMS=? for all supported memories, parsed
        /// by ms_ParseStorageLocations2. Each name is added once, in the order found. A query that
        /// throws or yields no names adds "MT" instead, so the list is never left empty and message
        /// reading has at least one store to select.
        /// </summary>
        public static void ReadStorageLocations(Stream stream)
        {
            ATIO.StorageLocations.Clear();

            string response;
            List<string> locs;

            try
            {
                response = ATIO.SendATCommand(stream, "AT+CPMS?");
                locs = ms_ParseStorageLocations1(response);
                foreach (string loc in locs)
                {
                    if (ATIO.StorageLocations.IndexOf(loc) < 0)
                        ATIO.StorageLocations.Add(loc);
                }

                if (locs.Count == 0)
                {
                    if (ATIO.StorageLocations.IndexOf("MT") < 0)
                        ATIO.StorageLocations.Add("MT"); // fallback to MT

                    m_nlog.Warn("CPMS? detection failed. Fallback to default storage 'MT'.");
                }

            }
            catch (Exception ex)
            {
                if (ATIO.StorageLocations.IndexOf("MT") < 0)
                    ATIO.StorageLocations.Add("MT"); // fallback to MT


                m_nlog.WarnException("ReadStorageLocations:", ex);
                m_nlog.Warn("CPMS? detection failed. Fallback to default storage 'MT'.");
            }




            try
            {
                response = ATIO.SendATCommand(stream, "AT+CPMS=?");
                locs = ms_ParseStorageLocations2(response);
                foreach (string loc in locs)
                {
                    if (ATIO.StorageLocations.IndexOf(loc) < 0)
                        ATIO.StorageLocations.Add(loc);
                }

                if (locs.Count == 0)
                {
                    if (ATIO.StorageLocations.IndexOf("MT") < 0)
                        ATIO.StorageLocations.Add("MT"); // fallback to MT

                    m_nlog.Warn("CPMS=? detection failed. Fallback to default storage 'MT'.");
                }

            }
            catch (Exception ex)
            {
                if (ATIO.StorageLocations.IndexOf("MT") < 0)
                    ATIO.StorageLocations.Add("MT"); // fallback to MT


                m_nlog.WarnException("ReadStorageLocations:", ex);
                m_nlog.Warn("CPMS=? detection failed. Fallback to default storage 'MT'.");
            }
        }



        /// <summary>
        /// The memory names that ReadMessagesPDU and ReadMessagesTEXT walk through, selecting each
        /// one with AT+CPMS. Connect fills the list only when it is empty, Disconnect replaces it
        /// with an empty list, and Connect's fallback sets it to the single entry "--", which
        /// SwitchStorageLocation treats as keeping the current memory.
        /// </summary>
        public static List<string> StorageLocations
        {
            get { return ms_arrStrStorageLocationsCache; }
            set { ms_arrStrStorageLocationsCache = value; }
        }
        private static List<string> ms_arrStrStorageLocationsCache = new List<string>();


        /**
         * format used on the Sony Ericsson K700i 
         */
        public static List<string> ms_ParseStorageLocations1(string strResponse)
        {
           // Expects the AT+CPMS? layout of repeated triples: name, used, total. After the +CPMS:
           // prefix is removed, every third comma token is a memory name. For
           // "SM",3,20,"ME",1,100,"SM",3,20 it reads tokens 0, 3 and 6 and returns SM and ME, with
           // the duplicate dropped. Without the prefix the list comes back empty, which
           // ReadStorageLocations treats as failure.
           List<string> values = new List<string>();

            Regex myRegex = new Regex(@"\s*\+CPMS:\s*");
            if( myRegex.IsMatch(strResponse) )
            {
                // remove SMS types (indices follow in the string)
                strResponse = myRegex.Replace(strResponse, "");

                string[] arrTokens = strResponse.Split( new char[] {','} );

                for(int i=0; i < arrTokens.Length; i+=3)
                {
                    string val = arrTokens[i].Replace("\"", "");

                    if( values.IndexOf(val) < 0 )
                        values.Add( val );
                }
            }
            return values;
        }




        /**
         * format used on the Sony Ericsson W800i 
         */
        public static List<string> ms_ParseStorageLocations2(string strResponse)
        {
           // Expects the AT+CPMS=? layout of bracketed lists and collects every quoted two-letter
           // word after the +CPMS: prefix. For example, ("ME","SM"),("ME","SM"),("ME") yields ME
           // and SM, once each. Quoted names of any other length are not matched.
           List<string> values = new List<string>();

            Regex myRegex = new Regex(@"\s*\+CPMS:\s*");
            if( myRegex.IsMatch(strResponse) )
            {
                // remove SMS types (indices follow in the string)
                strResponse = myRegex.Replace(strResponse, "");

                string str;
                Regex rxName = new Regex("\"[a-zA-Z]{2}\"");
                MatchCollection matches = rxName.Matches( strResponse );
                foreach(Match mtch in matches)
                {
                    str = mtch.Value;
                    // remove quotes
                    str = str.Trim(new char[] { '"' });
                    if( values.IndexOf(str) < 0 )
                        values.Add( str );
                }
            }
            return values;
        }



        /**
         *  Set indications
         * 
         */ 
        public static bool SetIndications(Stream stream)
        {
            // HACK: there is a Sony Ericsson problem w CNMI detection 
            // http://www.numerex.com/developer/faq/sonyEricsson.pgp
            int count = 0;

            while(count < Settings.CNMI_INDICATIONS_RETRIES)
            {
                // ask supported CNMI commandSettings
                string strCNMI = SendATCommand(stream, "AT+CNMI=?");

                try
                {
                    CNMIDetector detector = CNMIDetector.Detect(strCNMI);
                    // send CNMI
                    string strCnmiCommand = detector.GetATCommand();
                    SendATCommand(stream, strCnmiCommand);
                    ms_cnmiDetector = detector;
                    return (LastError==0);
                }
                catch (Exception ex)
                {
                    count++;
                    m_nlog.WarnException("Retrying the detection of CNMI, modem busy?", ex);
                    Thread.Sleep( Settings.AT_WAIT_CNMI );
                    continue;
                }
            }

            m_nlog.Error("CNMI detection failed, proceeding with defaults.");

            return false;
        }

        /// <summary>
        /// "--" is the placeholder store that Connect falls back to when storage locations cannot
        /// be read. For it no AT+CPMS is sent and the current memory stays selected. Any other name
        /// is quoted as given, and success means LastError is 0.
        /// </summary>
        public static bool SwitchStorageLocation(Stream stream, string strMemLocation)
        {
            if(strMemLocation == "--")
                return true;

            SendATCommand(stream, "AT+CPMS=\"" + strMemLocation + "\"");
            return ATIO.LastError == 0; 
        }

        /// <summary>
        /// Polls AT+CPIN? and unlocks the SIM with Settings.DEFAULT_SIMPIN whenever it asks for a
        /// PIN, until the modem answers READY or a plain OK. BUSY replies are re-polled every
        /// AT_WAIT_SIMPIN in an inner loop that does not count toward SIM_STATUS_RETRIES. A missing
        /// or rejected PIN and a PUK lock throw, and an ERROR reply returns false at once. An
        /// unrecognised reply waits and retries until the limit, then returns false. After a PIN is
        /// entered, the loop polls again rather than assuming success.
        /// </summary>
        public static bool WaitForSimStatus(Stream stream)
        {
            var success = false;
            int counter = 0;

            while(true)
            {
                counter++;

                var status = GetSimStatus(stream);

                //busy retry
                while( status.IndexOf("BUSY") >= 0 )
                {
                    Thread.Sleep( Settings.AT_WAIT_SIMPIN );
                    status = GetSimStatus(stream);
                }				

                // SIM PIN2 must be tested before SIM PIN, because "SIM PIN" is a substring of "SIM
                // PIN2" and would otherwise catch both replies.
                if( status.IndexOf("SIM PIN2") >= 0 )
                {
                    var simPin2 = Settings.DEFAULT_SIMPIN;
                    if(simPin2 == null || simPin2.Length == 0)
                    {
                        m_nlog.Error("The GSM modem requires SIM PIN2 to operate."); 
                        throw new Exception("The GSM modem requires SIM PIN2 to operate.");
                    }
                    else
                    {
                        // NO need to send AT+CPIN2
                        // AT+CPIN updates both PIN and PIN2
                        var pinResult = EnterPin(stream, simPin2);
                        if(!pinResult)
                        {
                            m_nlog.Error("SIM PIN2 provided is not accepted by the GSM modem."); 
                            throw new Exception("SIM PIN2 provided is not accepted by the GSM modem.");
                        }
                    }
                }
                else if( status.IndexOf("SIM PIN") >= 0 )
                {
                    var simPin = Settings.DEFAULT_SIMPIN;

                    if(simPin == null || simPin.Length == 0)
                    {
                        m_nlog.Error("The GSM modem requires SIM PIN to operate.");
                        throw new Exception("The GSM modem requires SIM PIN to operate.");
                    }
                    else
                    {
                        var pinResult = EnterPin(stream, simPin);
                        if(!pinResult)
                        {
                            m_nlog.Error("SIM PIN provided is not accepted by the GSM modem.");
                            throw new Exception("SIM PIN provided is not accepted by the GSM modem.");
                        }
                    }
                }

                else if( status.IndexOf("READY") >= 0 )
                {
                    success = true; break;
                }

                else if( status.IndexOf("OK") >= 0 && status.IndexOf("SIM PUK") < 0 )
                {
                    // A reply containing OK but no READY still counts as unlocked, unless it
                    // mentions SIM PUK. That exclusion lets a PUK reply carrying OK reach the PUK
                    // branch below, provided it contains no ERROR either.
                    success = true; break;
                }

                else if( status.IndexOf("ERROR") >= 0 )
                {
                    m_nlog.Warn("Erroneous CPIN response, proceeding with defaults.");
                    success = false; break;
                }
                else if( status.IndexOf("SIM PUK") >= 0 )
                {
                    m_nlog.Error("The GSM modem is locked with a PUK code. Needs to be manually unlocked");
                    throw new Exception("The GSM modem is locked with PUK code. Needs to be manually unlocked");
                }			
                else
                {
                    m_nlog.Warn("Cannot understand SIMPIN response (" + status + "), will wait for a while...");
                    success = false;
                }

                //break
                if(counter >= Settings.SIM_STATUS_RETRIES)
                {
                    m_nlog.Error("WaitForSimStatus. Max number of retries reached, aborting."); break;
                }

                //sleep
                Thread.Sleep(Settings.AT_WAIT_SIMPIN);	
            }
            m_nlog.Info("WaitForSimStatus: " + (success ? "OK" : "Failed"));
            return success;
        }

        /// <summary>
        /// Same as Connect(stream, true), which includes waiting for network registration.
        /// </summary>
        public static void Connect(Stream stream)
        {
            Connect(stream, true);
        }

        /// <summary>
        /// Brings the modem into a usable state in a fixed order. It clears and resets the line,
        /// turns echo off, runs the optional Settings.CUSTOM_INIT_STRING, unlocks the SIM and sends
        /// the Init commands. It then optionally waits for network registration, enables numeric
        /// errors, discovers storage locations, sets new-message indications and finally selects
        /// PDU or text mode from Settings.PROTOCOL_MODE. A failed SIM unlock is rethrown and an
        /// unsupported message mode throws, whereas network registration and storage detection
        /// problems are logged and Connect carries on.
        /// </summary>
        public static void Connect(Stream stream, bool bDoNetworkRegistration)
        {
            // Nokia
            //
            // if not in pdu -> AT+CMGF=1 
            // AT+CPMS="SM",1,5 
            // AT+CNMI=1,2,2,1,0 
            // AT+CMGL=0 
            // AT+ CMGD=6 
            // AT+CMGF=0
            // 
            // 
            //
            // T68i
            //
            // AT
            // AT+CNMI=0,1,1,1,0
            // AT+CPIN?,
            // AT+COPS?,
            // AT+CLIP=1,
            // AT+CREG=1,
            // AT+CREG?,
            // AT+CMGL,
            // AT+CMEE=0
            // AT+CMGF=0,
            // AT+CNMI=0,1,1,1,0,
            // AT+CPMS?,

            ClearBuffer(stream);
            // Reset and Sync both issue ATZ. Their replies are not parsed; they are discarded by
            // the ClearBuffer calls in Reset and in the EchoOff that follows.
            Reset(stream);
            Sync(stream);
            EchoOff(stream);

            // The custom string is written raw with a carriage return, and its reply is never
            // read. The following EchoOff discards that reply together with its own and turns echo
            // off again in case the string changed it.
            if( Settings.CUSTOM_INIT_STRING != null && Settings.CUSTOM_INIT_STRING.Length > 0 ) 
            {
                SerialIO.Write(stream, Settings.CUSTOM_INIT_STRING + "\r");
                EchoOff(stream);
            }

            // wait for SIM-pin
            bool success = false;

            try
            {
                // A SIM that stays locked aborts Connect; network failures are logged but not
                // rethrown, so Connect goes on.
                success = WaitForSimStatus(stream);
            }
            catch(Exception ex)
            {
                m_nlog.ErrorException("WaitForSimStatus failed", ex);
                throw;
            }

            EchoOff(stream);
            Init(stream);
            EchoOff(stream);

            // network-reg
            if(bDoNetworkRegistration)
            {
                // The registration outcome is only logged here; success is overwritten by
                // SetVerboseErrors below and never decides whether Connect continues.
                success = false;
                try
                {
                    success = WaitForNetworkRegistration(stream);
                }
                catch(Exception ex)
                {
                    m_nlog.ErrorException("WaitForNetwork failed", ex);
                }
            }
            success = SetVerboseErrors(stream);
            // we need to make sure that the proper storage locations are detected
            // as they are required for proper Message deletion
            if( StorageLocations.Count == 0 )
                try 
                {
                    // Storage locations are read only while the list is empty, so a second Connect
                    // without Disconnect keeps the old list. If ReadStorageLocations or the
                    // logging throws, the list becomes the single entry "--", which makes
                    // SwitchStorageLocation skip AT+CPMS so that reading works on whatever memory
                    // is already selected.
                    ReadStorageLocations(stream);
                    String locations = String.Join(", ", StorageLocations.ToArray());
                    m_nlog.Info("MEM: Storage Locations Found: {0}", locations);
                } 
                catch(Exception ex)
                {
                    // fallback
                    StorageLocations = new List<String>(new String[] { "--" }); 
                    m_nlog.WarnException("Storage locations could *not* be retrieved, will proceed with defaults.", ex);
                }

            // do it AFTER network registration and reading storage locations
            // for now, ignore the return value
            // The GSM modem of the maintainer reports an unknown error (500) but nonetheless work.
            if( ! SetIndications(stream) )
                m_nlog.Warn("Callback indications were *not* set succesfully!"); 
            else
            {
                // GetIndications returns the detector that SetIndications has just cached. A mode
                // of "0" is treated as indications not activated, so ms_bCnmiActivated is set only
                // for other modes.
                if( GetIndications(stream).Mode != "0" )
                {
                    ms_bCnmiActivated = true;
                    m_nlog.Info("CNMI activated");
                }
            }

            // The message mode is selected last, after indications. Failing to select it throws,
            // because later ReadMessages, ListMessages and SendMessage calls branch on
            // Settings.PROTOCOL_MODE and assume the modem is in that mode.
            if( Settings.PROTOCOL_MODE == Settings.Protocols.PDU )
            {
                success = SetPduProtocol(stream);
                if(!success)
                {
                    m_nlog.Error("The GSM modem does not support the PDU protocol."); 
                    throw new Exception("The GSM modem does not support the PDU protocol.");
                }
            }
            else
            {
                success = SetTextProtocol(stream);
                if(!success)
                {
                    m_nlog.Error("The GSM modem does not support the TEXT protocol."); 
                    throw new Exception("The GSM modem does not support the TEXT protocol.");
                }
            }
            m_nlog.Info("Connect Ok");
        }

        /// <summary>
        /// Set by Connect when the detected CNMI mode is not "0", and reset by Disconnect.
        /// </summary>
        private static bool ms_bCnmiActivated = false;
        /// <summary>
        /// Cache for GetIndications; it is written by SetIndications after a successful detection
        /// and cleared by Disconnect.
        /// </summary>
        private static CNMIDetector ms_cnmiDetector = null;

        /// <summary>
        /// Resets the CNMI cache, LastError and StorageLocations so that the next Connect detects
        /// CNMI settings and storage locations anew. It sends nothing to the modem and does not
        /// close the stream.
        /// </summary>
        public static void Disconnect()
        {
            ms_bCnmiActivated = false;
            ms_cnmiDetector = null;
            ms_iLastError = 0;
            StorageLocations = new List<string>();
        }

        /// <summary>
        /// Reads the reply byte by byte, one line at a time, until the text collected so far
        /// matches one of Constants.rxTerminators. CR and LF between lines are skipped, and each
        /// line is read up to its CR and ended with a single '\n'. For example, "\r\n+CMGS:
        /// 37\r\n\r\nOK\r\n" first builds "+CMGS: 37\n" and then "+CMGS: 37\nOK\n", and the
        /// terminators are checked after each line. LastError is set from the final text, which is
        /// returned.
        /// </summary>
        public static string GetResponse(Stream stream)
        {
            string strResponse = "";
            int found = -1;
            // -1 stands for "no complete reply yet"; it is replaced only after a terminator has
            // matched and the reply is parsed.
            LastError = -1;

            //first char
            int iInbyte = -1;
            StringBuilder sbInbuf = new StringBuilder(Settings.SERIAL_BUFFER_SIZE);
            bool bEndLoop = false;
            while(!bEndLoop)
            {
                iInbyte = stream.ReadByte();

                // Skips the CR and LF left over from the previous line, and any blank lines, so
                // empty lines never reach the buffer.
                while( iInbyte == '\r' || iInbyte == '\n' )
                    iInbyte = stream.ReadByte();

                while( iInbyte != '\r' )
                {
                    sbInbuf.Append((char)iInbyte);

                    //get next char
                    iInbyte = stream.ReadByte();
                }

                // Lines are joined with '\n' only. ReadMessagePDU and GetMessageByIndex rely on
                // this when they take element 1 of Split('\n') as the PDU line.
                if( sbInbuf.Length > 0 && sbInbuf[sbInbuf.Length-1] != '\n' )
                    sbInbuf.Append('\n');

                strResponse = sbInbuf.ToString();

                found = 0;
                for(; found<Constants.rxTerminators.Length; found++)
                {
                    if(Constants.rxTerminators[found].IsMatch(strResponse))
                    {
                        bEndLoop = true;
                        break;
                    }
                }
            }

            // Only a match among the first Length - 4 terminators finishes the read. A match among
            // the last four throws away the collected text and starts a new read by recursion, and
            // that read's text and LastError are what the caller gets.
            if(found >= Constants.rxTerminators.Length - 4)
            {
                return GetResponse(stream);
            }
            
            LastError = ms_ParseResponseErrorCode(strResponse);
            return strResponse;
        }

        /// <summary>
        /// Maps a reply to a LastError code, using the type word and number that
        /// Constants.rxErrorWithCode captures as groups 1 and 2. For example, "+CME ERROR: 10"
        /// gives 5000 + 10 = 5010, and "+CMS ERROR: 500" gives 6500. Without that match, a reply
        /// matching Constants.rxPlainError gives 9000, any other reply containing OK anywhere gives
        /// 0, and everything else gives 10000. A captured type other than CME or CMS, or a number
        /// that int.Parse rejects, throws out of GetResponse.
        /// </summary>
        public static int ms_ParseResponseErrorCode(string strResponse)
        {
            int iError = -1;
            
            Match matchError = Constants.rxErrorWithCode.Match(strResponse);
            if(matchError.Success)
            {
                if(matchError.Groups.Count > 0)
                {
                    try
                    {
                        int iTmpErrorCode;
                        if (matchError.Groups[1].Value == "CME")
                        {
                            iTmpErrorCode = int.Parse(matchError.Groups[2].Value);
                            iError = 5000 + iTmpErrorCode;
                        }
                        else if (matchError.Groups[1].Value == "CMS")
                        {
                            iTmpErrorCode = int.Parse(matchError.Groups[2].Value);
                            iError = 6000 + iTmpErrorCode;
                        }
                        else
                        {
                            throw new Exception("Invalid error response: " + matchError.Groups[1].Value);
                        }
                    }
                    catch (FormatException e)
                    {
                        m_nlog.ErrorException("Failed converting CME/CMS error code", e);
                        throw;
                    }
                }
                else
                {
                    throw new Exception("Cannot match error code. Should never happen!");
                }
            }
            else
            {
                if(Constants.rxPlainError.IsMatch(strResponse))
                {
                    return 9000;
                }
                else if(strResponse.IndexOf("OK") >= 0)
                {
                    iError = 0;
                }
                else
                {
                    iError = 10000;
                }
            }
            
            return iError;
        }


        /// <summary>
        /// Sends a bare AT and reports success from LastError alone; unlike IsAlive, an echoed
        /// command line does not make it fail.
        /// </summary>
        public static bool Ping(Stream stream)
        {
            ATIO.SendATCommand(stream, "AT");
            return ATIO.LastError == 0;
        }

        /// <summary>
        /// Drains whatever SerialIO.HasData reports as waiting, one byte per char, without looking
        /// for terminators and without touching LastError.
        /// </summary>
        public static string GetEntireStreamBuffer(Stream stream)
        {
            StringBuilder sb = new StringBuilder();

            while( SerialIO.HasData(stream) )
                sb.Append( (char)stream.ReadByte() );

            return sb.ToString();
        }

        /// <summary>
        /// Sends the +++ escape, then waits AT_WAIT_CMD milliseconds in 100 ms sleeps, checking the
        /// elapsed time after each, so the wait can overrun by up to about 100 ms. No reply is
        /// read; the modem's answer is left in the input buffer.
        /// </summary>
        public static void SwitchToCmdMode(Stream stream)
        {		
            SerialIO.Write(stream, "+++");

            var start = DateTime.Now;
            while(!((DateTime.Now - start).TotalMilliseconds > Settings.AT_WAIT_CMD))
            {
                try
                {
                    Thread.Sleep(100);
                }
                catch(Exception)
                {
                }
            }
        }

        /// <summary>
        /// A message with its own index is deleted directly. A joined multi-part message has
        /// MemIndex -1 (set by ms_CheckMultiPartMessageList) and its part indices in getMpMemIndex
        /// as a comma-separated string; "3,4,5" deletes indices 3, 4 and 5 one by one from the
        /// message's store. In that case, and for any other negative index, the result is true
        /// whatever the individual deletes returned.
        /// </summary>
        public static bool DeleteMessage(Stream stream, InboundMessage message)
        {
            m_nlog.Debug("Deleting message at mem location {0} mem index {1}", message.MemLocation, message.MemIndex);
          
            if( message.MemIndex >= 0 )
            {
                return DeleteMessage(stream, message.MemIndex, message.MemLocation);            
            }
            else
            {
                if(message.MemIndex == -1 && message.getMpMemIndex().Length != 0)
                {
                    var arrIndices = message.getMpMemIndex().Split(new char[] { ',' } );
                    foreach(string strMemIndex in arrIndices)
                        DeleteMessage(stream, int.Parse(strMemIndex), message.MemLocation);
                }
                return true;
            }
        }

        /// <summary>
        /// The store is selected first, because AT+CMGD deletes by index within the currently
        /// selected memory, and an AT_WAIT pause separates the two commands. A failed selection
        /// returns false without deleting anything.
        /// </summary>
        public static bool DeleteMessage(Stream stream, int iMemIndex, string strMemLocation)
        {
            if(!SwitchStorageLocation(stream, strMemLocation))
                return false;

            Thread.Sleep(Settings.AT_WAIT);
            SendATCommand(stream, "AT+CMGD=" + iMemIndex);
            return ATIO.LastError == 0;
        }

        /// <summary>
        /// The reader is chosen by Settings.PROTOCOL_MODE; only the PDU reader joins multi-part
        /// messages and counts duplicates.
        /// </summary>
        public static List<InboundMessage> ReadMessages(Stream stream, InboundMessage.MessageClasses msgClass)
        {
            if (Settings.PROTOCOL_MODE == Settings.Protocols.PDU)
            {
                return ReadMessagesPDU(stream, msgClass);
            }
            else
            {
                return ReadMessagesTEXT(stream, msgClass);
            }
        }   

        /// <summary>
        /// Joins fragment groups from ms_arrMultiPartMessageList into whole messages and adds them
        /// to msgList. A group is handled only when it holds as many parts as the first part's
        /// MpMaxNo; smaller groups wait for a later read. Parts are taken in sequence order 1, 2, 3
        /// regardless of arrival order: part 1 becomes the result, later parts append their bytes
        /// or text to it, and the last part finishes it with MemIndex -1 so that DeleteMessage uses
        /// the collected part indices.
        /// </summary>
        private static void ms_CheckMultiPartMessageList(List<InboundMessage> msgList)
        {
            InboundMessage multiPartMsg = null;
            
            for(int msgIndex=0; msgIndex<ms_arrMultiPartMessageList.Count; msgIndex++)
            {
                var arrMessages = ms_arrMultiPartMessageList[msgIndex];
                
                if( arrMessages.Count == 0 )
                    continue;

                if(arrMessages[0].MpMaxNo != arrMessages.Count )
                    continue;

                for(var seqIndex=0; seqIndex < arrMessages.Count; seqIndex++)
                {
                    for(var partIndex=0; partIndex < arrMessages.Count; partIndex++)
                    {
                        var innerMsg = arrMessages[partIndex];
                        
                        if(innerMsg.MpSeqNo == (seqIndex+1))
                        {
                            if(innerMsg.MpSeqNo == 1)
                            {
                                multiPartMsg = innerMsg;
                                multiPartMsg.setMpMemIndex(multiPartMsg.MemIndex);
                           }
                            else if(multiPartMsg != null)
                            {
                                if(multiPartMsg is InboundBinaryMessage)
                                {
                                    InboundBinaryMessage mpBinMsg = (InboundBinaryMessage) multiPartMsg;
                                    InboundBinaryMessage msgBinMsg = (InboundBinaryMessage) innerMsg;
                                    mpBinMsg.addDataBytes(msgBinMsg.DataBytes);
                                }
                                else
                                {
                                    string text = innerMsg.Text;
                                    // When the joined text is flagged EndsWithMultiChar, the first
                                    // character of the next part is replaced by
                                    // PduUtils.getMultiCharFor of that character before appending.
                                    // The flag is then taken over from the part just added.
                                    if(multiPartMsg.EndsWithMultiChar)
                                    {
                                        m_nlog.Debug("Adjusting dangling multi-char: " + text[0] + " --> " + PduUtils.getMultiCharFor(text[0]));
                                        text = PduUtils.getMultiCharFor(text[0]) + text.Substring(1);
                                    }
                                    multiPartMsg.EndsWithMultiChar = innerMsg.EndsWithMultiChar;
                                    try
                                    {
                                        multiPartMsg.addText(text);
                                    }
                                    catch(IOException ioEx)
                                    {
                                        m_nlog.WarnException("Unknown error when merging multi-part messages", ioEx);
                                    }
                                }
                                
                                multiPartMsg.MpSeqNo = innerMsg.MpSeqNo; //just to be sure, it is not really needed...
                                multiPartMsg.setMpMemIndex(innerMsg.MemIndex);
                                if(innerMsg.MpSeqNo == innerMsg.MpMaxNo)
                                {
                                    multiPartMsg.MemIndex = -1; // this sms does not really have a memIndex - we have to remove all associated to it
                                    msgList.Add(multiPartMsg);
                                    multiPartMsg = null;
                                }
                            }
                            break;      
                        }
                    }
                }
                // Every handled group is removed, even one whose sequence numbers are not exactly
                // 1 to MpMaxNo (for example 1, 2, 5 with MpMaxNo 3), which produces no message.
                // msgIndex is stepped back so that the next group, which now sits at the same
                // position, is not skipped.
                arrMessages.Clear();
                arrMessages = null;
                ms_arrMultiPartMessageList.RemoveAt(msgIndex);
                msgIndex--; 
            }
        }

        

        
        
        
        /// <summary>
        /// Lists messages of one class from the currently selected store, using the active
        /// protocol's syntax. A class other than ALL, UNREAD or READ sends nothing and returns
        /// null.
        /// </summary>
        public static string ListMessages(Stream stream, InboundMessage.MessageClasses messageClass)
        {
            if (Settings.PROTOCOL_MODE == Settings.Protocols.PDU)
            {
                return ListMessagesPDU(stream, messageClass);
            }
            else
            {
                return ListMessagesTEXT(stream, messageClass);
            }
        }

        public static string ListMessages(Stream stream)
        {
            return ListMessages(stream, InboundMessage.MessageClasses.ALL);
        }

        /// <summary>
        /// PDU mode takes numeric status values: 4 for all messages, 0 for received unread and 1
        /// for received read. Text mode below uses the quoted names instead.
        /// </summary>
        public static string ListMessagesPDU(Stream stream, InboundMessage.MessageClasses messageClass)
        {          
            string response = null;
            if (messageClass == InboundMessage.MessageClasses.ALL)
            {
                response = SendATCommand(stream, "AT+CMGL=4");
            }
            else if (messageClass == InboundMessage.MessageClasses.UNREAD)
            {
                response = SendATCommand(stream, "AT+CMGL=0");
            }
            else if (messageClass == InboundMessage.MessageClasses.READ )
            {
                response = SendATCommand(stream, "AT+CMGL=1");
            }
            return response;
        }

        public static string ListMessagesTEXT(Stream stream, InboundMessage.MessageClasses messageClass)
        {          
            string response = null;
            if (messageClass == InboundMessage.MessageClasses.ALL)
            {
                response = SendATCommand(stream, "AT+CMGL=\"ALL\"");
            }
            else if (messageClass == InboundMessage.MessageClasses.UNREAD)
            {
                response = SendATCommand(stream, "AT+CMGL=\"REC UNREAD\"");
            }
            else if (messageClass == InboundMessage.MessageClasses.READ )
            {
                response = SendATCommand(stream, "AT+CMGL=\"REC READ\"");
            }
            return response;
        }

        /// <summary>
        /// A negative limit means no limit; the overload below turns it into 0.
        /// </summary>
        public static List<InboundMessage> ReadMessagesPDU(Stream stream, InboundMessage.MessageClasses msgClass)
        {
            return ReadMessagesPDU(stream, msgClass, -1 );
        }

        /// <summary>
        /// Lists the messages in every store of StorageLocations and parses them. The limit applies
        /// per store, since each parse call receives it separately: with two stores and a limit of
        /// 5, up to 10 single-part messages come back, plus any joined multi-part ones; 0 means
        /// unlimited. Fragments are parked in the shared multi-part list and joined by
        /// ms_CheckMultiPartMessageList at the end. Duplicates are only counted and logged, not
        /// removed.
        /// </summary>
        public static List<InboundMessage> ReadMessagesPDU(Stream stream, InboundMessage.MessageClasses msgClass, int iMyLimit)
        {
            var msgList = new List<InboundMessage>();
            var limit = (iMyLimit < 0) ? 0 : iMyLimit;
            var arrStores = StorageLocations;
            
            foreach(var strStore in arrStores)
            {               
                if(SwitchStorageLocation(stream, strStore))
                {
                    var response = ListMessagesPDU(stream, msgClass);

                    // GetResponse ends the reply with "\nOK\n". Collapsing the OK and its
                    // surrounding whitespace to "\nOK" keeps OK on its own line, where the parser
                    // stops.
                    response = (new Regex(@"\s+OK\s+")).Replace(response, "\nOK");

                    msgList.AddRange(ms_ParsePDUResponse(response, strStore, limit));
                }
                else
                    m_nlog.Warn("Failed to select storage location: "+strStore+" (note: this is not necessarily an error, " +
                                "'MT' fails on many phones)");
            }
            
            int iDupFound = ms_SearchForDuplicateMessages(msgList);
            if(iDupFound > 0)
            {
                m_nlog.Warn(iDupFound + " duplicate Sms found. Probably phone storage location setting case (Razr?)");
            }

            ms_CheckMultiPartMessageList(msgList);
            return msgList;
        }

        /// <summary>
        /// Reads one message with AT+CMGR after selecting the store. bLogError only controls the
        /// logging in ms_ParsePDUString, and a failed store selection returns null. The result is
        /// not added to the multi-part list, even when it is a fragment.
        /// </summary>
        public static InboundMessage ReadMessagePDU(Stream stream, string strStorageLocation, int iMemIndex, bool bLogError)
        {
            InboundMessage msg = null;
            m_nlog.Debug("Trying to read message at storage location {0} and memory index {1}", strStorageLocation, iMemIndex);
            
            if(SwitchStorageLocation(stream, strStorageLocation))
            {
                string response = SendATCommand(stream, string.Format("AT+CMGR={0}", iMemIndex));

                // The PDU is the line after the +CMGR header.
                msg = ms_ParsePDUString(response.Split('\n')[1], strStorageLocation, iMemIndex, bLogError);
            }
            else
                m_nlog.Warn("Failed to select storage location: "+strStorageLocation+" (note: this is not necessarily an error, " +
                                                     "'MT' fails on many phones)");
            
            return msg;
        }


        /// <summary>
        /// Counts pairs, not messages: every pair i&lt;j with the same index, type, class,
        /// originator and timestamp (to the second, or both without a date) and matching content
        /// adds one, so three identical entries count 3. For binary messages, matching content
        /// means both have null data bytes, or both carry data bytes and equal PduUserData; for
        /// other messages it means equal Text. mj is cast to InboundBinaryMessage only after its
        /// GetType has matched mi's.
        /// </summary>
        private static int ms_SearchForDuplicateMessages(IList<InboundMessage> arrMessageList)
        {
            int counter = 0;
            for(int i=0; i<arrMessageList.Count; i++)
            {
                InboundMessage mi = arrMessageList[i];
                
                for(int j=i+1; j<arrMessageList.Count; j++)
                {
                    InboundMessage mj = arrMessageList[j];
                    
                    if( mi.MemIndex == mj.MemIndex && 
                        mi.Type == mj.Type && 
                        mi.GetType() == mj.GetType() &&
                        mi.Date.HasValue == mj.Date.HasValue &&
                        (
                            // only binary and multi-part messages does NOT have date, patch
                            !mi.Date.HasValue || !mj.Date.HasValue ||
                            (mi.Date.Value.Year == mj.Date.Value.Year && 
                            mi.Date.Value.DayOfYear == mj.Date.Value.DayOfYear && 
                            mi.Date.Value.Hour == mj.Date.Value.Hour &&
                            mi.Date.Value.Minute == mj.Date.Value.Minute &&
                            mi.Date.Value.Second == mj.Date.Value.Second)
                        ) &&
                        mi.Originator == mj.Originator)
                    {
                        if(mi is InboundBinaryMessage )
                        {
                            sbyte[] dataMiBytes = ((InboundBinaryMessage)mi).DataBytes;
                            sbyte[] dataMjBytes = ((InboundBinaryMessage)mj).DataBytes;
                            
                            if((dataMiBytes == null && dataMjBytes == null) || 
                                (dataMiBytes != null && dataMjBytes != null && mi.PduUserData == mj.PduUserData))
                            {
                                counter++;
                            }
                        }
                        else
                        {
                            if(mi.Text == mj.Text)
                            {
                                counter++;
                            }
                        }
                    }
                }
            }
            return counter;
        }

        /// <summary>
        /// Takes the first run of digits between a colon and a comma: "+CMGL: 3,1,,25" gives 3. A
        /// line without that shape makes int.Parse fail, which is logged and returns -1; callers
        /// treat -1 as a line that is not a message header.
        /// </summary>
        public static int ms_ParseMemIndex(string strLine)
        {
            int iReturn = -1;
            try
            {
                var myRegex = new Regex(@":\s*(\d+)," );
                                
                String s = myRegex.Match( strLine ).Groups[1].Value;
                iReturn = int.Parse(s);
            }
            catch(Exception e)
            {                
                m_nlog.WarnException("failed parsing memory index", e);
            }
            return iReturn;
        }

        /// <summary>
        /// Walks an AT+CMGL reply two lines at a time: a header line, whose memory index
        /// ms_ParseMemIndex reads, then the hex PDU line. Leading blank lines are skipped, and the
        /// walk ends at an empty line, an OK line or the end of the text. Messages with MpRefNo 0
        /// are returned; fragments go to the shared multi-part list and do not count toward iLimit.
        /// An exception while parsing or filing one message is swallowed and the walk goes on.
        /// </summary>
        public static List<InboundMessage> ms_ParsePDUResponse(string strResponse, string strStorageLocation, int iLimit)
        {

            var messageList = new List<InboundMessage>();
            
            //AT+CMGL         --> +CMGL:<cr><lf>
            //AT+CMGR         --> +CMGR:<cr><lf>
            //Unsolicited tx: --> +CMT:<cr><lf>
            //Unsolicited rx: --> +CMTI:<cr><lf>
            //Unsolicited tx: --> +CBM:<cr><lf>
            //Unsolicited rx: --> +CBMI:<cr><lf>
            //Unsolicited tx: --> +CDS:<cr><lf>
            //Unsolicited rx: --> +CDSI:<cr><lf>
            //Unsolicited tx: --> +CMS ERROR: <err><cr><lf>
            

            using(StringReader sr = new StringReader(strResponse))
            {
                string strLine = null;
                while( (strLine = sr.ReadLine()) != null  )
                {
                    strLine = strLine.Trim();
                    if(strLine.Length > 0)
                        break;
                }
               
                while(strLine != null)
                {
                    strLine = strLine.Trim();
                    // Because ReadMessagesPDU puts the trailing OK on its own line, this is where
                    // a normal reply ends.
                    if(strLine.Length == 0 || strLine.ToUpper() == "OK") break;

                    //Line 1: IndexNo  MsgStatus  Sender  Alphabet  Timestamp  Msg.Length  MsgTripletNo  MpRefNo  MpMaxNo  MpSeqNo  => 10 tokens
                    //Line 2: Pdu Message
                    // E.g.   3,1,"+15550100000",,"02/07/15,12:13:14+08",143,544323232,21,2,1

                    var memIndex = ms_ParseMemIndex(strLine);

                    // When a header has no index, the line after it is not consumed as a PDU here.
                    // It is read below as the next header, so a stray PDU line is simply logged as
                    // another invalid header.
                    if( memIndex != -1 )
                    {
                        var strLine2 = sr.ReadLine();
                        
                        if(strLine2 != null)
                        {
                            strLine2 = strLine2.Trim();
                            
                            try
                            {
                                InboundMessage message = ms_ParsePDUString(strLine2, strStorageLocation, memIndex);
                                if(message != null)
                                {
                                    if(message.MpRefNo == 0) messageList.Add(message);
                                    else ms_AddMultiPartMessage(messageList, message);
                                }
                                
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {

                        // hm
                        m_nlog.Warn("Invalid Memory Index in SMS. skipping" + Environment.NewLine +
                                         "Line: "+strLine+Environment.NewLine);
                    }

                    // skip empty lines
                    strLine = sr.ReadLine();
                    while(strLine != null && strLine.Trim().Length == 0)
                        strLine = sr.ReadLine();

                    /* quit on limit */
                    if(iLimit > 0 && messageList.Count == iLimit )
                    {
                        break;
                    }
                }
                return messageList;
            }   
        }

        public static InboundMessage ms_ParsePDUString(string strPdu, string strStorageLocation, int iMemIndex)
        {
            return ms_ParsePDUString(strPdu, strStorageLocation, iMemIndex, true);
        }
        

        /// <summary>
        /// Parses a hex PDU with PduParser and wraps it by kind: a delivery becomes an
        /// InboundBinaryMessage or InboundMessage depending on pdu.Binary, a status report becomes
        /// a StatusReportMessage, and a submit PDU becomes an UnknownMessage. Any other PDU kind
        /// returns null, which callers skip. An exception from the parser or a constructor yields
        /// an UnknownMessage holding the raw PDU instead of propagating, so one bad entry does not
        /// stop a listing. bLogError only silences the error logs.
        /// </summary>
        public static InboundMessage ms_ParsePDUString(string strPdu, string strStorageLocation, int iMemIndex, bool bLogError)
        {
            try
            {
                m_nlog.Debug("Parsing PDU: " + strPdu);
                var thePduParser = new PduParser();
                var pdu = thePduParser.parsePdu(strPdu);

                if(pdu is SmsDeliveryPdu)
                {
                    InboundMessage message;
                    
                    if(pdu.Binary)
                    {
                        message = new InboundBinaryMessage((SmsDeliveryPdu) pdu, iMemIndex, strStorageLocation);
                        m_nlog.Debug("Binary SMS PDU dump");
                        m_nlog.Debug(pdu.ToString());
                    }
                    else
                    {
                        message = new InboundMessage((SmsDeliveryPdu) pdu, iMemIndex, strStorageLocation);
                        m_nlog.Debug("Text SMS PDU dump");
                        m_nlog.Debug(pdu.ToString());
                    }
                    
                    return message;
                }
                                
                if(pdu is SmsStatusReportPdu)
                {
                    StatusReportMessage message = new StatusReportMessage((SmsStatusReportPdu) pdu, iMemIndex, strStorageLocation);
                    return message;
                }

                if(pdu is SmsSubmitPdu)
                {
                    m_nlog.Warn("SmsSubmitPdu, converted to Unknown message");
                    var unknownMsg =  new UnknownMessage(strPdu, iMemIndex, strStorageLocation);
                    return unknownMsg;
                }

                if(bLogError)
                {
                    m_nlog.Error("Wrong type of PDU detected: "+pdu.ToString());
                    m_nlog.Error("ERROR PDU: "+strPdu);
                }

                return null;
            }
            catch (Exception ex)
            {
                var message =  new UnknownMessage(strPdu, iMemIndex, strStorageLocation);

                if(bLogError)
                {
                    m_nlog.ErrorException("Unhandled SMS in inbox, converted to UnknownMessage...", ex);
                    m_nlog.Error("ERROR PDU: "+strPdu+Environment.NewLine+"Trace: "+ex.StackTrace);
                }
                return message;
            }
        }



        /// <summary>
        /// Files a fragment into the static ms_arrMultiPartMessageList. A reference number and
        /// originator pair not seen before starts a new group with this part as its first entry;
        /// ms_CheckMultiPartMessageList later reads MpMaxNo from that first entry.
        /// </summary>
        private static void ms_AddMultiPartMessage(List<InboundMessage> arrMessageList, InboundMessage message)
        { 
            bool bFound = false;
            for(int i=0; i < ms_arrMultiPartMessageList.Count; i++)
            {
                var array = ms_arrMultiPartMessageList[i];

                InboundMessage innerMsg = array[0];
                // Fragments are grouped by reference number and sender. A part whose sequence
                // number is already in the group is dropped as a duplicate.
                if(innerMsg.MpRefNo == message.MpRefNo && innerMsg.Originator == message.Originator)
                {
                    bool bAlreadyAdded = false;
                    for(int j=0; j<array.Count; j++)
                    {
                        innerMsg = array[j];
                        if(innerMsg.MpSeqNo == message.MpSeqNo)
                        {
                            bAlreadyAdded = true;
                            break;
                        }
                    }
                    if(!bAlreadyAdded)
                    {
                        m_nlog.Info("Concatenated multi-part message");
                        array.Add(message);
                    }
                    bFound = true;
                    break;
                }
            }

            if(!bFound)
            {
                m_nlog.Info("Initial multi-part message");
                var array = new List<InboundMessage>();
                array.Add(message);
                ms_arrMultiPartMessageList.Add(array);
            }
        }

        /// <summary>
        /// Fragment groups waiting for their missing parts. The list is static and outlives a
        /// single read, so parts listed in different reads or stores can still be joined; a group
        /// leaves it only when ms_CheckMultiPartMessageList handles it.
        /// </summary>
        private static List<List<InboundMessage>> ms_arrMultiPartMessageList = new List<List<InboundMessage>>();





        
        public static List<InboundMessage> ReadMessagesTEXT(Stream stream, InboundMessage.MessageClasses msgClass)
        {
            return ReadMessagesTEXT(stream, msgClass, -1 );
        }

        /// <summary>
        /// Text-mode counterpart of ReadMessagesPDU, with the same per-store walk and per-store
        /// limit, but without the duplicate count or multi-part joining.
        /// </summary>
        public static List<InboundMessage> ReadMessagesTEXT(Stream stream, InboundMessage.MessageClasses msgClass, int iMyLimit)
        {
            var msgList = new List<InboundMessage>();
            var limit = (iMyLimit < 0) ? 0 : iMyLimit;
            var arrStores = StorageLocations;
            
            foreach(var strStore in arrStores)
            {                
                if(SwitchStorageLocation(stream, strStore))
                {
                    var response = ListMessagesTEXT(stream, msgClass);

                    // Same OK normalisation as in ReadMessagesPDU, so the parser stops at the OK
                    // line.
                    response = (new Regex(@"\s+OK\s+")).Replace(response, "\nOK");

                    msgList.AddRange(ms_ParseTEXTResponse(response, strStore, limit));
                }
                else
                {
                    // sometimes the 'MT' location fails, no really a problem
                    m_nlog.Warn("Failed to select storage location: "+strStore);
                }
            }
            return msgList;
        }


        /// <summary>
        /// Same header-line walk as ms_ParsePDUResponse, except that ms_ParseTEXTString reads the
        /// body line from the shared reader itself. Store and index are set on the parsed message
        /// afterwards, because ms_ParseTEXTString builds it with -1 and an empty location.
        /// Exceptions from ms_ParseTEXTString are not caught here, so one malformed header ends the
        /// whole read with an exception.
        /// </summary>
        public static List<InboundMessage> ms_ParseTEXTResponse(string strResponse, string strStorageLocation, int iLimit)
        {
            var messageList = new List<InboundMessage>();

            using(var sr = new StringReader(strResponse))
            {
                String strLine = null;
                while( (strLine = sr.ReadLine()) != null  )
                {
                    strLine = strLine.Trim();
                    if(strLine.Length > 0)
                        break;
                }
               
                while(strLine != null)
                {
                    strLine = strLine.Trim();
                    if(strLine.Length == 0 || strLine.ToUpper() == "OK") 
                        break;

                    // Get the memory index from the line
                    var memIndex = ms_ParseMemIndex(strLine);

                    if(memIndex != -1)
                    {
                        var message = ms_ParseTEXTString(sr, strLine);
                        if(message != null)
                        {
                            message.MemLocation = strStorageLocation;
                            message.MemIndex = memIndex;
                            messageList.Add(message);
                        }
                    }
                    else
                    {
                        // hm
                        m_nlog.Warn("Invalid Memory Index in SMS. skipping" + Environment.NewLine +
                                         "Line: "+strLine+Environment.NewLine);
                    }

                    /* next message */
                    strLine = sr.ReadLine();

                    // skip empty lines
                    while(strLine != null && strLine.Trim().Length == 0)
                        strLine = sr.ReadLine();

                    /* quit on limit */
                    if(iLimit > 0 && messageList.Count == iLimit )
                    {
                        break;
                    }
                }

                return messageList;
            }   
        }

        /// <summary>
        /// Splits the header on commas and inspects token 2: a digit there marks a status report,
        /// anything else a received text message. ",," is widened to ", ," before the second split
        /// so that empty fields still occupy their positions. Dates are read as yy/MM/dd with year
        /// 2000 + yy, and times as hh:mm:ss; the zone suffix after the seconds is ignored. Both
        /// kinds are built with index -1 and an empty store.
        /// </summary>
        public static InboundMessage ms_ParseTEXTString(StringReader reader, string strLine)
        {
            // Check if this is a status report
            // +CMGL: 2,0,,111,"09/07/13,12:30:19+32","09/07/13,12:39:24+32",0

            var arrTokens = strLine.Split(new char[] { ',' });

            int iToken = 0;

            iToken++;
            iToken++;
            
            // if is digit we have a This is a STATUS REPORT 
            if(Char.IsDigit(arrTokens[iToken].Trim()[0]))
            {
                // format STATUS REPORT
                // 0:     Status
                // 1:     <fo>
                // 2:     <msg_ref>
                // 3:     <ra>
                // 4:     <data>
                // 5*:    <st>

                // fix for some phones
                strLine = strLine.Replace(",,", ", ,");

                arrTokens = strLine.Split(new char[] { ',' });

                iToken = 0;

                iToken++;
                iToken++;
                iToken++;                

                // Status report layout after the split: token 3 is the status; tokens 5 and 6 are
                // the date and time used as the receive time; tokens 7 and 8 are those used as the
                // sent time. Token 4 is skipped.
                var strStatus = arrTokens[iToken]; //status
                iToken++;

                iToken++;
                var str = arrTokens[iToken].Replace("\"", "");
                // Example: the token "09/07/13 with its quote removed gives year 2000 + 9 = 2009,
                // month 7 and day 13, and the next token 12:30:19+32" gives 12, 30 and 19.
                var year = 2000 + int.Parse( str.Substring(0,2) );
                var month = int.Parse( str.Substring(3,2) );
                var day = int.Parse( str.Substring(6,2) );
                
                iToken++;
                str = arrTokens[iToken].Replace("\"", "");
                var hour = int.Parse( str.Substring(0,2) );
                var minute = int.Parse( str.Substring(3,2) );
                var second = int.Parse( str.Substring(6,2) );

                var dtTimeSmsRecv = new DateTime(year, month, day, hour, minute, second);

                // st 
                iToken++;
                str = arrTokens[iToken].Replace("\"", "");
                year = 2000 + int.Parse( str.Substring(0,2) );
                month = int.Parse( str.Substring(3,2) );
                day = int.Parse( str.Substring(6,2) );

                iToken++;
                str = arrTokens[iToken].Replace("\"", "");
                hour = int.Parse( str.Substring(0,2) );
                minute = int.Parse( str.Substring(3,2) );
                second = int.Parse( str.Substring(6,2) );

                var dtTimeSent = new DateTime(year, month, day, hour, minute, second);

                var stateReportMessage = new StatusReportMessage(
                    strStatus, -1, "", dtTimeSmsRecv, dtTimeSent);            
            
                return stateReportMessage;
            }
            else
            {
                strLine = strLine.Replace(",,", ", ,");
                arrTokens = strLine.Split(new char[] { ',' });

                iToken = 0;

                iToken++;
                iToken++;


                // Text layout: token 2 is the quoted originator, token 3 is skipped, and tokens 4
                // and 5 hold the date and time. In a header like +CMGL: 1,"REC
                // READ","<number>",,"09/07/13,12:30:19+32", the ",," becomes ", ," so that the
                // timestamp stays at tokens 4 and 5.
                var strPhone = arrTokens[iToken].Replace("\"", "");
                
                iToken++;
                //
                iToken++;
                var str = arrTokens[iToken].Replace("\"", "");
                var year = 2000 + int.Parse( str.Substring(0,2) );
                var month = int.Parse( str.Substring(3,2) );
                var day = int.Parse( str.Substring(6,2) );
                
                iToken++;
                str = arrTokens[iToken].Replace("\"", "");
                var hour = int.Parse( str.Substring(0,2) );
                var minute = int.Parse( str.Substring(3,2) );
                var second = int.Parse( str.Substring(6,2) );

                var dtTimeSmsRecv = new DateTime(year, month, day, hour, minute, second);

            
                // The body is the next line of the shared reader, so the caller's loop resumes
                // after it; only that one line is taken as the text.
                var strText = reader.ReadLine();
                if(strText != null)
                    strText = strText.Trim();
            
                var message = new InboundMessage(dtTimeSmsRecv, strPhone, strText, -1, "");
                return message;
            }    
        }

        /// <summary>
        /// Lists all messages in the current store and collects the number after each "CMGL:". For
        /// example, "+CMGL: 3,1,,25\n&lt;pdu&gt;\n+CMGL: 7,..." gives 3 and 7. After each hit the
        /// text is cut to what follows, leading spaces, commas, quotes and slashes are trimmed, and
        /// the first token is parsed. Returns null when LastError is not 0 after the listing.
        /// </summary>
        public static int[] GetMessageIndices(Stream stream)
        {
        
            var response = ListMessages(stream);
            if( LastError != 0 )
                return null;
            
            var indices = new List<int>();
            int fixedPos = -1;
            while( (fixedPos = response.IndexOf("CMGL:")) != -1 )
            {
                int offset = fixedPos + "CMGL:".Length;
    
                response = response.Substring(offset, response.Length - offset);
                response = response.TrimStart(new char[]{ ' ', ',', '"', '/', '\\'});

                string[] arrTokens = response.Split(new char[] { ' ', ',', '"', '/', '\\'});
                indices.Add( int.Parse(arrTokens[0]) );
            }

            return indices.ToArray();
        }

        public static string GetRawMessageByIndex(Stream stream, int iMsgIndex)
        {
            return SendATCommand(stream, "AT+CMGR=" + iMsgIndex);
        }

        /// <summary>
        /// Only PDU mode is parsed; in text mode, or when the read failed, null is returned. The
        /// store is not selected here, so AT+CMGR reads from whatever memory is current, and
        /// strStorageLocation is only recorded on the message.
        /// </summary>
        public static InboundMessage GetMessageByIndex(Stream stream, string strStorageLocation, int iMsgIndex)
        {
            var strMsg = GetRawMessageByIndex(stream, iMsgIndex);

            if (Settings.PROTOCOL_MODE == Settings.Protocols.PDU)
            {
                // The PDU is the line after the +CMGR header, whose first field is the status,
                // not the index.
                if (LastError == 0)
                    return ms_ParsePDUString(strMsg.Split('\n')[1], strStorageLocation, iMsgIndex);
            }
            return null;
        }


        /// <summary>
        /// Concatenation reference passed to OutboundMessage.getPdus. SendMessagePDU advances it
        /// only after a multi-part send, wrapping at 65536 so that it stays within 0 to 65535.
        /// </summary>
        private static int ms_outMpRefNo = 123;

        public static bool SendMessage(Stream stream, OutboundMessage message)
        {
            if (Settings.PROTOCOL_MODE == Settings.Protocols.PDU)
            {
                return SendMessagePDU(stream, message);
            }
            else
            {
                return SendMessageTEXT(stream, message);
            }
        }
        

        /// <summary>
        /// Sends each PDU from message.getPdus with AT+CMGS in a retry loop and records the
        /// reference the modem returns in the message status. In PDU mode, AT+CMGS expects the
        /// octet count without the SMSC part, so that part is subtracted from half the hex length.
        /// Waiting too long for the port or for a reply throws, while a part that keeps getting
        /// error codes is given up after OUTBOUND_RETRIES tries.
        /// </summary>
        public static bool SendMessagePDU(Stream stream, OutboundMessage message)
        {
            bool bSent = false;
            var arrPdus = message.getPdus(SmscNumber, ms_outMpRefNo);
            
            var thePduParser = new PduParser();
            foreach(var strPdu in arrPdus)
            {
                var pdu = thePduParser.parsePdu(strPdu);
                // Example: a 60-character PDU is 30 octets. With an empty SmscNumber, one octet is
                // subtracted, leaving 29. With "+" and 11 digits, smscLen is 11, padded to 12; (2
                // + 12) / 2 = 7 octets cover the address type and the digits at two per octet, and
                // one more octet is the length, so 30 - 7 - 1 = 22.
                int dataLen = strPdu.Length/2; 
                
                // the number of octets excludes the Smsc information
                if(SmscNumber != null)
                {
                    // is Smsc length indicated with an additional octect ?
                    if(SmscNumber.Length == 0)
                        dataLen -= 1;
                    else
                    {
                        var smscLen = SmscNumber.Length;
                        if(SmscNumber[0] == '+')
                            smscLen--;

                        if(smscLen % 2 != 0)
                            smscLen++;
                        
                        var smscOctetLen = (2 + smscLen) / 2;

                        dataLen = dataLen - smscOctetLen - 1;
                    }
                }
                
                int iMemIndex = -1;


                int iRetries = 0;
                while(true)
                {
                    int iWaitSys = 0;
                    // Each attempt restarts the whole exchange from AT+CMGS. The loop below waits
                    // until the serial port has sent everything queued, for up to OUTBOUND_RETRIES
                    // checks. ClearBuffer then discards the modem's answer to the command so far,
                    // including its prompt, before the PDU is written.
                    SerialIO.Write(stream, "AT+CMGS=" + dataLen + "\r"); 
                    Thread.Sleep( Settings.AT_WAIT_CGMS );
                    // Attempt 1 at solving 2.16 DWP problem
                    while(SerialIO.ms_serialPort.BytesToWrite > 0)
                    {
                        iWaitSys++;
                        if(iWaitSys == Settings.OUTBOUND_RETRIES)
                            throw new Exception("Gateway is not responding, max number of retries reached.");

                        m_nlog.Warn("SendMessage(): Still waiting for response (I) ("+iWaitSys+")...");
                        Thread.Sleep(Settings.OUTBOUND_RETRY_WAIT);
                    }

                    iWaitSys = 0;
                    ATIO.ClearBuffer(stream);

                    // Attempt 2 at solving 2.16 DWP problem
                    SerialIO.Write(stream, strPdu);
                    // Ctrl-Z (character 26) ends the PDU and submits it; the reply with +CMGS and
                    // the reference is then read through GetResponse.
                    SerialIO.Write(stream, (char) 26);
                    
                    var strResult = GetResponse(stream);
                    // An empty reply is read again after OUTBOUND_RETRY_WAIT pauses; reaching
                    // OUTBOUND_RETRIES throws.
                    while(strResult.Length == 0)
                    {
                        iWaitSys++;
                        if(iWaitSys == Settings.OUTBOUND_RETRIES)
                            throw new Exception("Gateway is not responding, max number of retries reached.");
                        // Attempt 3 at solving 2.16 DWP problem
                        m_nlog.Warn("SendMessage(): Still waiting for response (II) ("+iWaitSys+")...");
                        Thread.Sleep(Settings.OUTBOUND_RETRY_WAIT);
                        strResult = GetResponse(stream);
                    }

                    //GET RESPONSE SHOULD ALWAYS BE FINISHED BY THIS POINT

                    //SUCCESS
                    if(ATIO.LastError == 0)
                    {
                        // example: "\r\n+CMGS: 37\r\nOK\r\n"         
                        var regex = new Regex(@"\s*\+CMGS: *(\d+)");
                        var match = regex.Match(strResult);
                        if(match.Success)
                        {
                            // The number after +CMGS: is the message reference, which is stored as
                            // RefNo. Without it the part counts as failed (-1), even though the
                            // modem answered OK.
                            iMemIndex = int.Parse(match.Groups[1].Value);
                        }
                        else
                        {
                            iMemIndex = -1; //not found
                        }
                        break;
                    }
                    //RETRY ERROR?
                    else if(ATIO.LastError > 0)
                    {
                        // Any positive code (CME, CMS, a plain error or an unrecognised reply)
                        // resends the same PDU after OUTBOUND_RETRY_WAIT. On reaching
                        // OUTBOUND_RETRIES, the part is given up with -1.
                        iRetries++;
                        if(iRetries == Settings.OUTBOUND_RETRIES)
                        {
                            m_nlog.Error(GetErrorText(ATIO.LastError) + ": Quit retrying, message lost...");
                            iMemIndex = -1;
                            break;
                        }
                        m_nlog.Warn(GetErrorText(ATIO.LastError) + ": Retrying...");
                        Thread.Sleep( Settings.OUTBOUND_RETRY_WAIT );
                    }

                    //ERROR
                    else
                    {
                        iMemIndex = -1;
                    }
                }                
                
                // A lost part fails the whole message: the parts after it are still sent, but they
                // no longer change the result.
                if(bSent || strPdu == arrPdus[0])
                    bSent = ms_SetMessageStatus(message, iMemIndex);
            }

            if(arrPdus.Count > 1)
            {
                ms_outMpRefNo = (ms_outMpRefNo + 1) % 65536;
            }
            return bSent;
        }




        /**
         * SendMessage
         * Sends the new message AND sets status-auto
         * 
         */
        public static bool SendMessageTEXT(Stream stream, OutboundMessage message)
        {
         
            // Text-mode send in one pass without retries: AT+CMGS with the quoted recipient,
            // discard the prompt, write the text, pause AT_WAIT_CGMS, then submit with Ctrl-Z. The
            // recipient loses quotes, CR, LF and Ctrl-Z so it cannot end the quoted argument or
            // the command early. The text loses Ctrl-Z and ESC, which would submit or abort the
            // message part-way.
            SerialIO.Write(stream, "AT+CMGS=\"" + ms_StripAtControlChars(message.Recipient) + "\"\r"); 

            ATIO.ClearBuffer(stream);
            SerialIO.Write(stream, ms_StripMessageTerminators(message.Text));

            Thread.Sleep( Settings.AT_WAIT_CGMS );

            SerialIO.Write(stream, (char) 26);

            String strResult = GetResponse(stream);
            
            int iMemIndex = -1;
            // Success requires an OK line. The reference is the first run of digits after a colon,
            // so "+CMGS: 37\nOK\n" gives 37; an OK reply without such digits makes int.Parse
            // throw.
            if(strResult.IndexOf("OK\n") >= 0)
            {
                //example: "\r\n+CMGS: 37\r\nOK\r\n" 
                #region REGEX: +CMGS: 48
                var regex = new Regex(@":\D*(\d+)");
                String msgNo = regex.Match(strResult).Groups[1].Value; 
                iMemIndex = int.Parse(msgNo);
                #endregion
            }
            else
            {
                iMemIndex = -1; //not found
            }
            
            return ms_SetMessageStatus(message, iMemIndex);
        }

        private static string ms_StripAtControlChars(string strValue)
        {
            if(strValue == null)
                return strValue;

            return strValue.Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace("\x1a", "");
        }

        private static string ms_StripMessageTerminators(string strValue)
        {
            if(strValue == null)
                return strValue;

            return strValue.Replace("\x1a", "").Replace("\x1b", "");
        }

        /// <summary>
        /// Records the outcome on the message. A reference of 0 or more means sent: RefNo holds it
        /// as text and DispatchDate is now. A negative reference means failed, with RefNo and
        /// DispatchDate cleared. The return value mirrors the status.
        /// </summary>
        private static bool ms_SetMessageStatus(OutboundMessage message, int iRefNo)
        {
            if(iRefNo >= 0)
            {
                message.RefNo = "" + iRefNo;
                message.DispatchDate = DateTime.Now;
                message.MessageStatus = OutboundMessage.MessageStatuses.SENT;
                return true;
            }
            else
            {
                message.RefNo = null;
                message.DispatchDate = null;
                message.MessageStatus = OutboundMessage.MessageStatuses.FAILED;
                return false;
            }
        }        
    }
}

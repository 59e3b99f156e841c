namespace Privitix.Sms.SmsLib {
    public static class Settings {
        #region Serial port stuff
		public static bool SERIAL_NOFLUSH = false;

		public static int SERIAL_BUFFER_SIZE = 16384;       // DLE

		public static int SERIAL_CLEAR_WAIT =     1000;
		#endregion

		#region Timeout settings
		public static int AT_WAIT              =     200;
		public static int AT_WAIT_AFTER_RESET  =   10000;
		public static int AT_WAIT_CMD          =    1100;
		public static int AT_WAIT_CGMS         =     200;
		public static int AT_WAIT_NETWORK      =    5000;
		public static int AT_WAIT_SIMPIN       =    5000;
		public static int AT_WAIT_CNMI         =    3000;
		#endregion

		#region Timeout retry settings
		public static int CNMI_INDICATIONS_RETRIES   =  3; // num retries
		public static int NETWORK_REGISTRATION_RETRIES = 10; // num retries
		public static int SIM_STATUS_RETRIES         = 10; // num retries
		public static int OUTBOUND_RETRIES           =  3; // num retries
		public static int OUTBOUND_RETRY_WAIT        =  3000;
		#endregion

		#region GSM flags
		// DO NOT edit any of the following flags
		// I can only guarantee normal operation if the flags are untouched
		public static Settings.Protocols PROTOCOL_MODE = Settings.Protocols.PDU;

		public enum Protocols {
			PDU = 0,
			TEXT = 1
		};

		public static bool MASK_IMSI = true;
		public static bool DISABLE_CMTI = false;

		public static string DEFAULT_SIMPIN = "0000";
		public static string CUSTOM_INIT_STRING = null;
		#endregion
    }
}

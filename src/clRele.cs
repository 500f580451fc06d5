/*
 * Holds the polled device's state, settings and request flags, shared with the polling loop, which
 * clears each request flag when it turns it into the next operation.
 */
namespace ReleConfigurator
{
    public class clRele
    {
        public byte StateIn;
		public byte StateOut;
        public byte StateOut1;
        public byte StateOut2;
		public bool SetOut1;
        public bool SetOut2;
        public bool WriteSetting;
		public bool WriteSettingEnd;
		public bool ResetProtectOut1;
		public bool ResetProtectOut2;
		public bool CalibrZero;
		public byte Address;
		public OperationRele op;
		public stSetting setting;

		public int Status;

		public int CountImpIN1;
		public int CountImpIN2;

		public clRele()
        {
			Status=0;
			StateIn = 0;
			StateOut = 0;
			SetOut1 = false;
			SetOut2 = false;
			WriteSetting = false;
			WriteSettingEnd = false;
			// Starting at ReadSetting1 makes the first polling passes read the settings in two
			// steps before the input, output and counter cycle begins.
			op = OperationRele.ReadSetting1;
			setting = new stSetting();
            
        }
        
    }
}

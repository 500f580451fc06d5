namespace ReleConfigurator
{
	/// <summary>
	/// The relay's settings and live values, by holding register (see clOpros). The window edits it in
	/// place in a PropertyGrid.
	/// </summary>
	public class stSetting
	{
		public int VerHard { get; set; }
		public int VerDevice { get; set; }
		public int VerFW { get; set; }
		public int mbAddr { get; set; }
		public int BaudRate { get; set; }
		public int TimeDrebezg { get; set; }
		public int CountImpIN1 { get; set; }
		public int CountImpIN2 { get; set; }
		public int CountImpIN1wr { get; set; }
		public int CountImpIN2wr { get; set; }
		public int ModeConnect { get; set; }
		public int TimeNoConnect { get; set; }
		public int ModeEEPROM { get; set; }
		public ushort ProtectOut1 { get; set; }
		public ushort MaxCurrentOut1 { get; set; }
		public ushort ProtectOut2 { get; set; }
		public ushort MaxCurrentOut2 { get; set; }
		public int ModeOUT11 { get; set; }
		public int ModeOUT12 { get; set; }
		public int ModeOUT21 { get; set; }
		public int ModeOUT22 { get; set; }
		public int iProtectOut1 { get; set; }
		public int iProtectOut2 { get; set; }
		public int CurrentOut1 { get; set; }
		public int CurrentOut2 { get; set; }
	}
}

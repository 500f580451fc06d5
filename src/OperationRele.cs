namespace ReleConfigurator
{
	/// <summary>
	/// The Modbus exchange that the next pass of clOpros's polling loop makes.
	/// </summary>
	public enum OperationRele
	{
		ReadSetting1,
		ReadSetting2,
		ReadInput,
		ReadOutput,
		ReadImp,
		WriteOutput,
		WriteOutput1,
		WriteSetting1,
		WriteSetting2,
		ResetProt1,
		ResetProt2,
		CalbrZero
	}
}

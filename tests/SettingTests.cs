using System;
using System.IO;
using Xunit;

namespace ReleConfigurator.Tests
{
	public class SettingTests
	{
		// As MainForm does it: loaded at the start, saved on connect, through clINI and the kernel32 stand-in.
		[Fact]
		public void PortBaudRateAndAddressComeBackAfterARestart()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			clSetting setting = new clSetting();
			setting.Load(path);
			Assert.Equal("COM1 3 1", setting.ComPortName + " " + setting.BaudRate + " " + setting.mbAddrRele);

			setting.ComPortName = "/tmp/ttyRELE0";
			setting.BaudRate = 5;
			setting.mbAddrRele = 9;
			setting.Save(path);
			setting.mbAddrRele = 200;
			setting.Save(path);
			clSetting loaded = new clSetting();
			loaded.Load(path);
			Assert.Equal("/tmp/ttyRELE0 5 200", loaded.ComPortName + " " + loaded.BaudRate + " " + loaded.mbAddrRele);
			File.Delete(path);
		}
	}
}

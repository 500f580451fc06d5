using System.Text;
using System.Runtime.InteropServices;

namespace ReleConfigurator
{
  /// <summary>
  /// Wraps the Win32 private profile functions for the single INI file given in the constructor.
  /// </summary>
  class clINI
  {
	private const int SIZE = 1024;

	// подключаем kernel32.dll и описываем его функцию GetPrivateProfileString
	[DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
	private static extern int GetPrivateString(
	  string section,
	  string key,
	  string def,
	  StringBuilder buffer,
	  int size,
	  string path);
		
	// подключаем kernel32.dll и описываем его функцию WritePrivateProfileString
	[DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString")]
	private static extern int WritePrivateString(
		string section,  
		string key,    
		string str,    
		string path);
			
	private string path = null;

	// Конструктор, принимающий путь к INI-файлу
	public clINI(string aPath) 
	{
		path = aPath;
	}

	// Читаем ini-файл и возвращаем значение указного ключа из заданной секции
	public string GetPrivateString(string aSection, string aKey) 
	{
		// Values longer than SIZE-1 characters are cut off. A missing key yields an empty string,
		// because the default passed is null.
		StringBuilder buffer = new StringBuilder(SIZE);
		
		GetPrivateString(aSection, aKey, null, buffer, SIZE, path);
		
		return buffer.ToString();
	}

	// Делаем запись в ini-файл в заданную секцию, по заданному ключу, заданное значение
	public void WritePrivateString(string aSection, string aKey, string aValue)
	{
		WritePrivateString(aSection, aKey, aValue, path);
	}
  }
}

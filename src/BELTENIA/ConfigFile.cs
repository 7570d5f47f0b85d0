using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Licensing;

namespace BELTENIA
{
	/// <summary>
	/// 配置文件INI文件存储器
	/// 可用于C#,VB.NET,VC++ 及任意.NET支持的开发语言
	/// 只需要改动配置文件的路径.	从C:\\config.ini到任意
	/// </summary>
	[LicenseProvider(typeof(ActivationLicenseProvider))]
	public class ConfigFile
	{
		/// <summary> 
		/// 字符串为引用类型
		/// </summary>
		public string FileName;

		/// <summary>
		/// Runs once, before the first use of the type. If validation throws, the type fails to
		/// initialise and every later use of ConfigFile fails too.
		/// </summary>
		static ConfigFile() { LicenseManager.Validate(typeof(ConfigFile)); }

		#region 构造函数,传入文件路径. 

		/// <summary> 
		/// 构造函数,传入文件路径.
		/// </summary>
		/// <param name="fileName">配置文件路径</param>
		public ConfigFile(string fileName) { this.FileName = fileName; }

		/// <summary> 
		/// 构造函数
		/// </summary>
		public ConfigFile() { }
		#endregion

		#region 连接外部Kernel32.dll文件,用于对config文件的操作

		/// <summary>
		/// No CharSet is given, so these calls use the ANSI entry points, and text outside the
		/// system code page may not round-trip. A FileName without a full path is looked up in the
		/// Windows directory.
		/// </summary>
		[DllImport("kernel32")]
		private static extern int WritePrivateProfileString(string section,	string key, string val,	string filePath);
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
		/// <summary>
		/// A missing key returns the default, but text that is not a number returns 0.
		/// </summary>
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileInt(string section, string key, int def, string filePath);

		#endregion

		#region 方法

		/// <summary>  
		/// 写Ini配置文件的指定过的值给指定的段落，指定的键值.如果以前存在，则将覆盖，不存在则新建.
		/// </summary>
		/// <param name="section">段落</param>
		/// <param name="key">键值</param>
		/// <param name="strValueToBeWrite">需要写的字符串</param>
		public void WriteStrValue(string section, string key, string strValueToBeWrite) { WritePrivateProfileString(section, key, strValueToBeWrite, FileName); }


		/// <summary>  
		/// 写Ini配置文件的指定过的值给指定的段落，指定的键值.如果以前存在，则将覆盖，不存在则新建.
		/// </summary>
		/// <param name="section">段落</param>
		/// <param name="key">键值</param>
		/// <param name="intValueToBeWrite">需要写的整形参数</param>
		public void WriteIntValue(string section, string key, int intValueToBeWrite) { WritePrivateProfileString(section, key, intValueToBeWrite.ToString(), FileName); }


		/// <summary>
		/// 读Ini配置文件里指定段落的指定键值，返回一个int类型的数据
		/// </summary>
		/// <param name="section">段落</param>
		/// <param name="key">键值</param>
		/// <param name="Defaultvalue">如果没读出，将返回一个默认值</param>
		public int ReadIntValue(string section, string key, int Defaultvalue) { return GetPrivateProfileInt(section, key, Defaultvalue, FileName); }

		/// <summary> 
		/// 读Ini配置文件里指定段落的指定键值，返回一个String类型数据
		/// </summary>
		/// <param name="section">段落</param>
		/// <param name="key">键值</param>
		/// <param name="Defaultvalue">如果没读出，将返回一个默认值</param>
		/// <returns>返回一个String类型数据</returns>
		public string ReadStrValue(string section, string key, string Defaultvalue)
		{
			// The size is counted in characters and includes the terminating null, so values
			// longer than 2047 characters come back cut short.
			StringBuilder stringBuilder = new StringBuilder(1024 * 2);
			GetPrivateProfileString(section, key, Defaultvalue, stringBuilder, 1024 * 2, FileName);

			return stringBuilder.ToString();
		}

		/// <summary>
		/// 删除整个段落
		/// </summary>
		/// <param name="section">需要删除的段落</param>
		public void DeleteSection(string section) { WritePrivateProfileString(section, null, null, FileName); }

		/// <summary>
		/// 全部删除,删除所有段落
		/// </summary>
		public void DeleteAllSection() { WritePrivateProfileString(null, null, null, FileName); }
		#endregion
	}
}

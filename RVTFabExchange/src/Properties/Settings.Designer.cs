using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace RVTFabExchange.Properties
{

	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
	internal sealed partial class Settings : ApplicationSettingsBase
	{

		private static Settings defaultInstance = ((Settings)(SettingsBase.Synchronized(new Settings())));

		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[DebuggerNonUserCode]
		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string LastRIFFile
		{
			get
			{
				return ((string)(this["LastRIFFile"]));
			}
			set
			{
				this["LastRIFFile"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("False")]
		public bool ImportInchValues
		{
			get
			{
				return ((bool)(this["ImportInchValues"]));
			}
			set
			{
				this["ImportInchValues"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("0")]
		public double TempX
		{
			get
			{
				return ((double)(this["TempX"]));
			}
			set
			{
				this["TempX"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("0")]
		public double TempY
		{
			get
			{
				return ((double)(this["TempY"]));
			}
			set
			{
				this["TempY"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("")]
		public string LastBIXFile
		{
			get
			{
				return ((string)(this["LastBIXFile"]));
			}
			set
			{
				this["LastBIXFile"] = value;
			}
		}
	}
}

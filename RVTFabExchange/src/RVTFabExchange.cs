/*
 * Gives the add-in its file-selection helpers for RIF import files, MAP mapping definition files
 * and Revit family files, plus a window-handle wrapper, several enums and lazily loaded icon
 * resources. The helpers read last-used paths from members of Application. Only
 * GetMappingDefinitionFileName records a choice back through SetLastUsedBIXFile. GetBIXFile opens
 * no dialog and falls back to a mapping file beside the assembly. Each helper reports cancellation
 * through its bool or empty-string result, so callers must check it before using the path.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI;
namespace RVTFabExchange
{
	public static class Utils
	{
		/// <summary>
		/// The out value starts as the last-used RIF path, so after a cancel it still holds that
		/// path while the method returns false. The dialog is seeded only when that file exists,
		/// and the new choice is not recorded as last used.
		/// </summary>
		public static bool GetRIFFile(out string RIFFileName)
		{
			RIFFileName = Application.LastUsedRIFFile;
			OpenFileDialog openFileDialog = new OpenFileDialog();
			if (RIFFileName != null && File.Exists(RIFFileName)) {
				openFileDialog.InitialDirectory = Path.GetDirectoryName(RIFFileName);
				openFileDialog.FileName = Path.GetFileName(RIFFileName);
			}
			openFileDialog.Filter = "Revit Import File (*.RIF)|*.RIF";
			if (openFileDialog.ShowDialog() != DialogResult.OK) {
				return false;
			} else {
				RIFFileName = openFileDialog.FileName;
				return true;
			}
		}
		/// <summary>
		/// Returns true both when the last-used file exists and when the fallback
		/// RvtMapDefinition.MAP in the assembly folder exists or is created empty. It returns false
		/// only if creating the file throws. File.Exists returns false for null, so a null
		/// last-used path also takes the fallback.
		/// </summary>
		public static bool GetBIXFile(out string BIXFileName)
		{
			BIXFileName = Application.LastUsedBIXFile;
			if (!File.Exists(BIXFileName)) {
				BIXFileName = Path.Combine(Path.GetDirectoryName(Application.AssemblyPath), "RvtMapDefinition.MAP");
				try {
					// File.Create truncates an existing file to zero length, so it runs only
					// when the file is absent; Close releases the handle so later code can open
					// the file.
					if (!File.Exists(BIXFileName)) {
						File.Create(BIXFileName).Close();
					}
				}
				catch (Exception) {
					MessageBox.Show(string.Format("Error Creating Family mapping file\n{0}.", BIXFileName));
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// The chosen path is both written to the ref argument and returned. On cancel the method
		/// returns "" and leaves familyFileName unchanged. FamilyLibraryPath must not return null,
		/// because its Length is read.
		/// </summary>
		public static string GetFamilyNameFromUser(string dboxTitle, ref string familyFileName)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			string libraryPath = Application.FamilyLibraryPath();
			if (libraryPath.Length > 0) {
				openFileDialog.InitialDirectory = libraryPath;
			}
			openFileDialog.CheckFileExists = true;
			openFileDialog.AddExtension = true;
			openFileDialog.DefaultExt = "rfa";
			openFileDialog.Filter = "Revit Family Files (*.rfa)|*.rfa";
			openFileDialog.Multiselect = false;
			if (dboxTitle != null && dboxTitle != string.Empty) {
				openFileDialog.Title = dboxTitle;
			} else {
				openFileDialog.Title = "Select a Revit Family file";
			}
			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				familyFileName = openFileDialog.FileName;
				return familyFileName;
			} else {
				return "";
			}
		}
		/// <summary>
		/// CheckFileExists is off in the dialog, but success still needs an existing file. A typed
		/// name of a missing file therefore returns false without any message, and
		/// mappingBIXFileName keeps its old value. Only a successful pick is stored via
		/// SetLastUsedBIXFile.
		/// </summary>
		public static bool GetMappingDefinitionFileName(string dboxTitle, ref string mappingBIXFileName)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			if (mappingBIXFileName != null && File.Exists(mappingBIXFileName)) {
				openFileDialog.InitialDirectory = Path.GetDirectoryName(mappingBIXFileName);
				openFileDialog.FileName = Path.GetFileName(mappingBIXFileName);
			}
			openFileDialog.CheckFileExists = false;
			openFileDialog.AddExtension = true;
			openFileDialog.DefaultExt = "MAP";
			openFileDialog.Filter = "Mapping Definition File (*.MAP)|*.MAP";
			openFileDialog.Multiselect = false;
			if (dboxTitle != null && dboxTitle != string.Empty) {
				openFileDialog.Title = dboxTitle;
			} else {
				openFileDialog.Title = "Select a Mapping Definition File";
			}
			if (openFileDialog.ShowDialog() == DialogResult.OK && File.Exists(openFileDialog.FileName)) {
				mappingBIXFileName = openFileDialog.FileName;
				Application.SetLastUsedBIXFile(mappingBIXFileName);
				return true;
			} else {
				return false;
			}
		}
		/// <summary>
		/// Only asks where to save. The file is not created, its existence is not checked and the
		/// last-used file is not updated, so writing it and recording it are left to the caller. On
		/// cancel the ref argument keeps its previous value.
		/// </summary>
		public static bool SetMappingDefinitionFileName(string dboxTitle, ref string mappingBIXFileName)
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			if (mappingBIXFileName != null && File.Exists(mappingBIXFileName)) {
				saveFileDialog.InitialDirectory = Path.GetDirectoryName(mappingBIXFileName);
				saveFileDialog.FileName = Path.GetFileName(mappingBIXFileName);
			}
			saveFileDialog.CheckFileExists = false;
			saveFileDialog.AddExtension = true;
			saveFileDialog.DefaultExt = "MAP";
			saveFileDialog.Filter = "Mapping Definition File (*.MAP)|*.MAP";
			if (dboxTitle != null && dboxTitle != string.Empty) {
				saveFileDialog.Title = dboxTitle;
			} else {
				saveFileDialog.Title = "Save Mapping Definition File as";
			}
			if (saveFileDialog.ShowDialog() == DialogResult.OK) {
				mappingBIXFileName = saveFileDialog.FileName;
				return true;
			} else {
				return false;
			}
		}
	}
}
namespace RVTFabExchange
{
	/// <summary>
	/// Lets a raw native window handle act as the IWin32Window owner that WinForms dialogs accept.
	/// The implicit conversion means an IntPtr can be passed wherever a WindowHandle is expected.
	/// </summary>
	internal class WindowHandle : IWin32Window
	{
		private IntPtr handle;
		public static implicit operator WindowHandle(IntPtr Handle)
		{
			return new WindowHandle(Handle);
		}
		public WindowHandle(IntPtr Handle)
		{
			this.handle = Handle;
		}
		public IntPtr Handle
		{
			get
			{
				return this.handle;
			}
		}
	}
}
namespace RVTFabExchange
{
	public enum DimType
	{
		Dimension,
		Constant,
		Calculation
	}
}
namespace RVTFabExchange
{
	/// <summary>
	/// WallOrCeiling is a separate member, not a flag combination of Wall and Ceiling, because the
	/// enum values are sequential.
	/// </summary>
	public enum HostFaceType
	{
		None,
		MEPCurve,
		Ceiling,
		Wall,
		WallOrCeiling
	}
}
namespace RVTFabExchange
{
	/// <summary>
	/// True is 0 and False is 1 under default numbering, so compare by member names rather than
	/// casting integers or bools.
	/// </summary>
	public enum TrueFalseType
	{
		True,
		False
	}
}
namespace RVTFabExchange
{
	/// <summary>
	/// Members take the default values 0 upward in declaration order, so their order must not
	/// change if the values are stored or used as indexes. NO_OF_TAGS is the last member and equals
	/// the count of the 36 tags before it, which suits sizing arrays indexed by tag.
	/// </summary>
	internal enum XmlTags
	{
		SLX_DOC,
		SLX_OBJECTS,
		SLX_OBJECT,
		SLX_GEOMETRY,
		SLX_SHELL,
		SLX_MATRIX,
		SLX_VERTICES,
		SLX_INDICES,
		SLX_XYZ,
		SLX_TRI,
		SLX_TYPE,
		SLX_GUID,
		SLX_CONNECTORS,
		SLX_CONNECTOR,
		SLX_NORM,
		SLX_RIGHT,
		SLX_ORIGIN,
		SLX_HEIGHT,
		SLX_WIDTH,
		SLX_SHAPE,
		SLX_SERVICE,
		SLX_NAME,
		SLX_EDGES,
		SLX_EDGE,
		SLX_VERTEX,
		SLX_SERVICES,
		SLX_INSULATION,
		SLX_GAUGE,
		SLX_SECTION,
		SLX_SOURCE,
		SLX_PROPERTIES,
		SLX_PROPERTY,
		SLX_GROUP,
		SLX_PORIGIN,
		SLX_INDEX,
		SLX_CONNECTION,
		NO_OF_TAGS
	}
}
namespace RVTFabExchange.Properties
{
	[DebuggerNonUserCode, GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	internal class Resources
	{
		/// <summary>
		/// Stays null until ResourceManager is first read, then holds one manager shared by every
		/// icon property.
		/// </summary>
		private static ResourceManager resourceMan;
		/// <summary>
		/// When null, GetObject uses the current UI culture. Setting Culture overrides the culture
		/// for every later lookup.
		/// </summary>
		private static CultureInfo resourceCulture;
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(RVTFabExchange.Properties.Resources.resourceMan, null)) {
					ResourceManager resourceManager = new ResourceManager("RVTFabExchange.Properties.Resources", typeof(RVTFabExchange.Properties.Resources).Assembly);
					RVTFabExchange.Properties.Resources.resourceMan = resourceManager;
				}
				return RVTFabExchange.Properties.Resources.resourceMan;
			}
		}
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return RVTFabExchange.Properties.Resources.resourceCulture;
			}
			set
			{
				RVTFabExchange.Properties.Resources.resourceCulture = value;
			}
		}
		/// <summary>
		/// Each read fetches the resource by name again through the shared manager and casts it to
		/// Icon. A missing resource name yields null, not an exception.
		/// </summary>
		internal static Icon clear
		{
			get
			{
				object obj = RVTFabExchange.Properties.Resources.ResourceManager.GetObject("clear", RVTFabExchange.Properties.Resources.resourceCulture);
				return (Icon)obj;
			}
		}
		internal static Icon design
		{
			get
			{
				object obj = RVTFabExchange.Properties.Resources.ResourceManager.GetObject("design", RVTFabExchange.Properties.Resources.resourceCulture);
				return (Icon)obj;
			}
		}
		internal static Icon display
		{
			get
			{
				object obj = RVTFabExchange.Properties.Resources.ResourceManager.GetObject("display", RVTFabExchange.Properties.Resources.resourceCulture);
				return (Icon)obj;
			}
		}
		internal static Icon export
		{
			get
			{
				object obj = RVTFabExchange.Properties.Resources.ResourceManager.GetObject("export", RVTFabExchange.Properties.Resources.resourceCulture);
				return (Icon)obj;
			}
		}
		internal static Icon export_small
		{
			get
			{
				object obj = RVTFabExchange.Properties.Resources.ResourceManager.GetObject("export_small", RVTFabExchange.Properties.Resources.resourceCulture);
				return (Icon)obj;
			}
		}
		internal static Icon graphic
		{
			get
			{
				object obj = RVTFabExchange.Properties.Resources.ResourceManager.GetObject("graphic", RVTFabExchange.Properties.Resources.resourceCulture);
				return (Icon)obj;
			}
		}
		internal static Icon import
		{
			get
			{
				object obj = RVTFabExchange.Properties.Resources.ResourceManager.GetObject("import", RVTFabExchange.Properties.Resources.resourceCulture);
				return (Icon)obj;
			}
		}
		internal static Icon import_small
		{
			get
			{
				object obj = RVTFabExchange.Properties.Resources.ResourceManager.GetObject("import_small", RVTFabExchange.Properties.Resources.resourceCulture);
				return (Icon)obj;
			}
		}
		/// <summary>
		/// Every member is static, so this constructor is never needed to reach the resources.
		/// </summary>
		internal Resources()
		{
		}
	}
}

/*
 * Holds a Major.Minor.Protocol.Build version that can be parsed from dotted text, compared and
 * formatted, plus static helpers that read the running assembly's version. IgnoreProtocolVersion
 * changes all of these: when set, parsing skips the third token, ordering stops after Minor,
 * equality skips Protocol, and ToString prints only Major.Minor.
 */
using System;
using System.Linq;

namespace Shared
{
	public class FourLevelVersion
	{
		public FourLevelVersion()
		{
			Init();
		}
		
		public void Init()
		{
			IgnoreProtocolVersion = false;
			Major = 0;
			Minor = 0;
			Protocol = 0;
			Build = 0;
		}
		
		public bool IgnoreProtocolVersion { get; set; }
		
		public ushort Major { get; set; }
		public ushort Minor { get; set; }
		public ushort Protocol { get; set; }
		public ushort Build { get; set; }
		
		/// <summary>
		/// A version counts as valid once Major or Minor is non-zero, so 0.0.x.y is invalid
		/// whatever Protocol and Build hold.
		/// </summary>
		public bool IsValid { get { return (Major != 0 || Minor != 0); } }
		
		/// <summary>
		/// Orders by Major, then Minor, then Protocol; Build is never compared here. Only the left
		/// operand's IgnoreProtocolVersion is checked, so with it set, 1.2.5 &lt; 1.2.9 is false.
		/// </summary>
		public static bool operator < (FourLevelVersion a, FourLevelVersion b)
		{
			if (a.Major != b.Major)
			{
				return (a.Major < b.Major);
			}
			if (a.Minor != b.Minor)
			{
				return (a.Minor < b.Minor);
			}
			if (a.IgnoreProtocolVersion)
			{
				return false;
			}
			return (a.Protocol < b.Protocol);
		}
		
		public static bool operator > (FourLevelVersion a, FourLevelVersion b) { return (b<a); }
		
		public static bool operator == (FourLevelVersion a, FourLevelVersion b)
		{
			if (Object.ReferenceEquals(a, b)) return true; // Shortcut if references are from same object, including null
			if ((((object) a) == null) || (((object)b) == null)) return false;
			// Unlike ordering, equality also requires Build to match; Protocol is skipped only
			// when the left operand ignores it.
			return ((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Build == b.Build) && (a.IgnoreProtocolVersion || (a.Protocol == b.Protocol)));
		}
		public static bool operator != (FourLevelVersion a, FourLevelVersion b) { return !(a==b); }
		
		public override bool Equals(object obj)
		{
			return (this == (obj as FourLevelVersion));
		}
		
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		
		public override string ToString()
		{
			string ver = IgnoreProtocolVersion ? String.Format("{0}.{1}",Major,Minor) : String.Format("{0}.{1}.{2}.{3}",Major,Minor,Protocol,Build);
			return ver;
		}
		
		/// <summary>
		/// Fills fields left to right and stops at the first absent or non-numeric token. Fields
		/// not reached keep their previous values: with Protocol required, "2.5" sets Major 2 and
		/// Minor 5, then returns before Protocol.
		/// </summary>
		public void Parse(string text)
		{
			try
			{
				if (String.IsNullOrEmpty(text))
				{
					return;
				}
				string[] tokenizedVersion = text.Split(new Char[] { '.' });
				if (!tokenizedVersion.IsValidIndex(0)) { return; }
				
				ushort result = 0;
				if (!UInt16.TryParse(tokenizedVersion[0], out result))
				{ return; }
				Major = result;
				
				if (!tokenizedVersion.IsValidIndex(1)) { return; }
				if (!UInt16.TryParse(tokenizedVersion[1], out result))
				{ return; }
				Minor = result;
				
				if (!IgnoreProtocolVersion)
				{
					if (!tokenizedVersion.IsValidIndex(2)) { return; }
					if (!UInt16.TryParse(tokenizedVersion[2], out result))
					{ return; }
					Protocol = result;
				}
				
				// Build is always optional
				if ((tokenizedVersion.Length > 3) && UInt16.TryParse(tokenizedVersion[3], out result))
				{
					Build = result;
				}
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to parse version string: {0}", ex.Message);
			}
		}
		
		public static string GetAppVersion()
		{
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
			System.Reflection.AssemblyName assemblyName = assembly.GetName();
			Version ver = assemblyName.Version;
			return string.Format("v{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
		}
		
		public static string GetAppProductVersion()
		{
			string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
			string path = new Uri(codeBase).LocalPath;

			System.Diagnostics.FileVersionInfo ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
			string prod = ver.ProductVersion;
			
			return "v" + prod;
		}
		
		public static string GetAppVersionMajMin()
		{
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
			Version ver = assembly.GetName().Version;
			
			return string.Format("v{0}.{1}", ver.Major, ver.Minor);
		}
		
		public static string GetAppProductVersionRev()
		{
			string ver = FourLevelVersion.GetAppProductVersion();
			string[] vec = ver.Split(new Char[] { '.' });
			if (vec.Length > 3)
				return string.Format("(Rev: {0})", vec[3]);
			return "";
		}
	}
}

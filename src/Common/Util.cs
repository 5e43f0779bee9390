using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;

namespace WelroFen.Common
{
	/// <summary>
	/// This class contains miscellaneous functions used by other classes within the WelroFen namespace.
	/// </summary>
	internal static class Util
	{
		#region Private Members
		private static readonly object _locker = new object();	
		#endregion

		#region Methods
		/// <summary>
		/// This function returns a string where certain filepath tags are replaced by
		/// their corresponding values.
		/// </summary>
		/// <param name="filePath">The filepath (and filename) </param>
		/// <returns>A string representing the filepath with its tags replaced</returns>
		public static string ReplaceFilePathTags(string filePath)
		{
			// Null and empty input are returned unchanged, so callers get back exactly what they
			// passed in.
			if (string.IsNullOrEmpty(filePath)) return filePath;
			string finalFilePath = filePath;

			// Replace |DataDirectory| with the appropriate full path; where the AppDomain has none
			// set, it is the application's base folder.
			if (finalFilePath.Contains("|DataDirectory|"))
				finalFilePath = finalFilePath.Replace("|DataDirectory|", (AppDomain.CurrentDomain.GetData("DataDirectory") ?? AppDomain.CurrentDomain.BaseDirectory).ToString());

			// Replace Server.MapPath with the appropriate full path
			Regex regex=new Regex("Server.MapPath\\(\"(?<MapPathValue>[^\"]+)\"\\)");
			// Each match is replaced by the mapped physical path. This needs a live HttpContext,
			// so a Server.MapPath("...") tag used outside a web request throws.
			if (regex.IsMatch(finalFilePath))
			{
				MatchCollection matches=regex.Matches(finalFilePath);
				for (int i=0;i<matches.Count;i++)
				{
					string strMapPathValue=matches[i].Groups["MapPathValue"].Value;
					// Replace swaps every occurrence of the matched text, so a tag repeated in the
					// path is mapped once and later duplicates are already gone.
					finalFilePath=finalFilePath.Replace(matches[i].Value,HttpContext.Current.Server.MapPath(strMapPathValue));
				}
			}

			// Replace special folders
			if (finalFilePath.Contains("%ApplicationData%")) 
				finalFilePath=finalFilePath.Replace("%ApplicationData%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
			if (finalFilePath.Contains("%CommonApplicationData%")) 
				finalFilePath=finalFilePath.Replace("%CommonApplicationData%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
			if (finalFilePath.Contains("%LocalApplicationData%")) 
				finalFilePath=finalFilePath.Replace("%LocalApplicationData%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
			if (finalFilePath.Contains("%MyDocuments%")) 
				finalFilePath=finalFilePath.Replace("%MyDocuments%", Environment.GetFolderPath(Environment.SpecialFolder.Personal));

			return finalFilePath;

		}

		/// <summary>
		/// This function tests that the given file path can be written to.
		/// </summary>
		/// <param name="path">The path to test, e.g. c:\</param>
		/// <returns>True when the path can be written to.</returns>
		public static bool Writable(string path)
		{
			// The test directory name is fixed, so two concurrent calls on the same path would
			// delete each other's directory; the lock serializes them within this AppDomain.
			lock (_locker)
			{
				bool bRet = false;

				// Validate arguments
				if (path.Length == 0)
					throw new ArgumentNullException("path");

				try
				{
					// Create sample directory
					string testSubDir = "TSTDIR";
					string sampleDir = System.IO.Path.Combine(path, testSubDir);
					// Any earlier TSTDIR left under the path is removed with all its contents
					// before the probe starts.
					if (Directory.Exists(sampleDir))
					{
						Directory.Delete(sampleDir, true);
					}
					Directory.CreateDirectory(sampleDir);

					// Create sample file
					string sampleFile = System.IO.Path.Combine(sampleDir, "TSTFILE.TXT");
					// Any failure along the way, whether creating, writing or deleting, is caught
					// below and reported as false, never thrown.
					using (FileStream fs = new FileStream(sampleFile, FileMode.OpenOrCreate))
					using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs, Encoding.Default))
						sw.Write("This is a test\n");

					// Now delete our sample file and directory
					File.Delete(sampleFile);
					Directory.Delete(sampleDir);

					// If we made it this far, then the writing test was successful.
					bRet = true;
				}
				catch
				{
					bRet = false;
				}

				// Return our result
				return bRet;
			}
		}

		/// <summary>
		/// Has this code been executed by medium trust code?
		/// </summary>
		/// <returns>True of the code is executing in medium trust</returns>
		public static bool IsMediumTrust()
		{
			// A desktop process has no ASP.NET trust level, so it never counts as medium trust
			// even if the demand-based check would say so.
			return (InWinFormApplication() == false && IsMediumTrustOrLess() == true);
		}

		/// <summary>
		/// This function determines if the code is executing inside a win form application.
		/// </summary>
		/// <returns>True if executing from a win form application</returns>
		public static bool InWinFormApplication()
		{
			// AppDomainAppId is only set when the domain is hosted by ASP.NET.
			return HttpRuntime.AppDomainAppId == null;
		}

		/// <summary>
		/// This function determines if the code is executing inside a web service.
		/// </summary>
		/// <returns>True if executing from a web service</returns>
		public static bool InWebService()
		{
			// Reading Request can throw HttpException when no request is available, for example
			// during application start, so that case is treated as "not a web service".
			try
			{
				if (HttpContext.Current == null || HttpContext.Current.Request == null || HttpContext.Current.Request.CurrentExecutionFilePath == null)
				{
					return false;
				}
			}
			catch (HttpException)
			{
				return false;
			}
			return HttpContext.Current.Request.CurrentExecutionFilePath.ToUpper().EndsWith(".ASMX");
		}

		/// <summary>
		/// This function determines if the code is executing within medium trust.
		/// </summary>
		/// <returns>True if executing within medium trust</returns>
		public static bool IsMediumTrustOrLess()
		{
			AspNetHostingPermissionLevel trustLevel = GetCurrentTrustLevel();

			switch (trustLevel)
			{
				case AspNetHostingPermissionLevel.Low:
				case AspNetHostingPermissionLevel.Minimal:
				case AspNetHostingPermissionLevel.Medium:
				case AspNetHostingPermissionLevel.None:
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// This function gets the current trust level.
		/// </summary>
		/// <returns>The current trust level as AspNetHostingPermissionLevel</returns>
		public static AspNetHostingPermissionLevel GetCurrentTrustLevel()
		{
			// Levels are tried from highest to lowest, so the first Demand that succeeds is the
			// strongest level granted. If none succeeds, the result is None.
			AspNetHostingPermissionLevel[] TrustLevels = { AspNetHostingPermissionLevel.Unrestricted, AspNetHostingPermissionLevel.High, AspNetHostingPermissionLevel.Medium, AspNetHostingPermissionLevel.Low, AspNetHostingPermissionLevel.Minimal };
			foreach (AspNetHostingPermissionLevel trustLevel in TrustLevels)
			{
				try
				{
					new AspNetHostingPermission(trustLevel).Demand();
				}
				catch (SecurityException)
				{
					continue;
				}
				return trustLevel;
			}
			return AspNetHostingPermissionLevel.None;
		}

		/// <summary>
		/// This function extracts the path from a fullpath (e.g. c:\labels\labels.txt will return
		/// c:\labels).
		/// </summary>
		/// <param name="fullPath">The full path (including filename)</param>
		/// <returns>A string containing the path only</returns>
		public static string ExtractPath(string fullPath)
		{
			// Validate arguments
			if (fullPath.Length == 0) throw new ArgumentNullException("fullPath");

			// Parse out the path and return it
			if (Path.GetFileName(fullPath).Length == 0 || Path.GetExtension(fullPath).Length == 0)
			{
				// This is not a fullpath, but instead it is only a path, so return it
				return fullPath;
			}
			else
				return Path.GetDirectoryName(fullPath);
		}

		/// <summary>
		/// This function makes sure that a ending slash (e.g. c:\labels\) is appended to the given path.
		/// </summary>
		/// <param name="path">A given path</param>
		/// <returns>A string with a path with a slash appended to the end</returns>
		public static string PathSlash(string path)
		{
			string slash = Convert.ToString(Path.DirectorySeparatorChar);

			// Validate arguments
			if (path.Length == 0) return path;
			// A path that is null throws on Length before this check. An empty path is returned
			// unchanged and never becomes a lone separator.
			if (path.EndsWith(slash)) return path;

			return path + slash;
		}

		/// <summary>
		/// This function escapes characters appropriately so that they
		/// can be added to a delimited file (e.g. commas or returns)
		/// </summary>
		/// <param name="input">The string to replace</param>
		/// <returns>The properly escaped string</returns>
		public static string EscapeCsvCharacters(string input)
		{
			if (String.IsNullOrEmpty(input)) return String.Empty;

			// Replaces newlines with "|" character
			input = input.Replace(Environment.NewLine, "|");

			// A comma, a double quote or a line break left by another newline convention
			// triggers quoting, and embedded double quotes are then doubled. For example, a,"b"
			// becomes "a,""b""".
			if (input.IndexOfAny(new[] { ',', '"', '\r', '\n' }) > -1)
			{
				// If using commas as a delimiter, then need to add quotes around it
				input = String.Format(CultureInfo.InvariantCulture, "\"{0}\"", input.Replace("\"", "\"\""));
			}

			return input;
		}

		/// <summary>
		/// This function escapes Xml characters with entities to help
		/// prevent loading invalid Xml
		/// </summary>
		/// <returns>The XML escaped string</returns>
		public static string ReplaceXMLCharacters(string input)
		{
			if (String.IsNullOrEmpty(input)) return String.Empty;

			StringBuilder sb = new StringBuilder(input);

			// The ampersand must be replaced first; otherwise the ampersands added by the later
			// entities would be escaped a second time, turning &lt; into &amp;lt;.
			sb.Replace("&", "&amp;");
			sb.Replace("<", "&lt;");
			sb.Replace(">", "&gt;");
			sb.Replace("'", "&apos;");
			sb.Replace("\"", "&quot;");

			return sb.ToString();
		}

		/// <summary>
		/// This function can be used to check that an email address is valid.
		/// </summary>
		/// <param name="email">The email to check</param>
		/// <returns>True when the email appears valid and false otherwise</returns>
		public static bool IsValidEmail(string email)
		{
			return Regex.IsMatch(email, @"^(?("")("".+?""@)|(([0-9a-zA-Z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-zA-Z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,6}))$");
		}
		#endregion
	}
}

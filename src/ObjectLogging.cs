using System;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Data;

namespace WelroFen
{
	/// <summary>
	/// This class contains methods that can be used to format various objects into strings.
	/// </summary>
	internal static class ObjectLogging
	{
		/// <summary>
		/// This function turns an Exception object (which consists of lots of details) into an easy to read format.
		/// </summary>
		/// <param name="ex">The exception to get the lines for</param>
		/// <param name="indent">The amount to indent the lines</param>
		/// <returns>The string of exception lines</returns>
		public static string GetExceptionLines(Exception ex, string indent)
		{
			if (ex == null) return "\r\nException object is null\r\n";

			string strMessage = ex.Message;
			string strSource = ex.Source;
			string strTargetSite = ex.TargetSite == null ? "" : ex.TargetSite.ToString();
			string strStackTrace = ex.StackTrace;
			string strData = "";
			// Each nesting level adds four spaces here, plus one more through the recursive call
			// below, so an inner exception is indented five characters further than its outer one.
			indent += "    ";

			foreach (object obj in ex.Data.Keys)
			{
				strData += "Key: " + obj;
				strData += "Value: " + ex.Data[obj];
				strData += "\r\n";
			}

			if (strMessage == null || strMessage.Trim().Length == 0) strMessage = "(null)";
			if (ex.TargetSite == null || ex.TargetSite.ToString().Trim().Length == 0) strTargetSite = "(null)";
			// The Data dictionary's ToString is its type name and is never blank, so strData keeps
			// the key/value text even when the dictionary is empty.
			if (ex.Data == null || ex.Data.ToString().Trim().Length == 0) strData = "(null)";
			if (strSource == null || strSource.Trim().Length == 0) strSource = "(null)";
			if (strStackTrace == null || strStackTrace.Trim().Length == 0) strStackTrace = "(null)";

			// Format our strings
			strMessage = "\r\n" + indent + "Message: " + strMessage;
			strSource = indent + "Source: " + strSource;
			strTargetSite = indent + "Target Site: " + strTargetSite;
			strStackTrace = indent + "Stack Trace: " + strStackTrace;
			strData = indent + "Data: " + strData;

			// Every section starts on its own line, and the message line is preceded by a blank
			// line.
			string msg = strMessage + "\r\n" + strSource + "\r\n" + strTargetSite + "\r\n" + strStackTrace + "\r\n" + strData;

			// Check for inner exception
			if (ex.InnerException != null) 
				msg += "\r\n" + GetExceptionLines(ex.InnerException, indent + " ");

			return msg;
		}
		

		/// <summary>
		/// This function formats an object into lines.
		/// </summary>
		/// <param name="value">The object to format</param>
		/// <returns>A string representation of the object</returns>
		public static string GetObjectLines(Object value)
		{
			// The arrays are filled with fields first and then properties, and then sorted
			// together. A member name that is both a field and a property is printed as the field
			// each time it appears.
			StringBuilder sb = new StringBuilder(4096);
			int count = 0;
			int maxLenName = 0;

			// Validate arguments
			if (value == null) return "\r\nObject is null\r\n";

			// Dump out some header information
			Type type = value.GetType();
			sb.Append("\r\n*Object Type: ");
			sb.Append(type.ToString());
			sb.Append("\r\n");

			// Get an array of public properties and fields
			FieldInfo[] fields = ReflectionHelper.GetFields(type);
			PropertyInfo[] properties = ReflectionHelper.GetProperties(type);

			// Create an array of all of the field and property names
			string[] arrNames = new string[properties.Length + fields.Length];

			// Calculate the longest field or property name
			foreach (FieldInfo field in fields)
			{
				arrNames[count] = field.Name;
				maxLenName = Math.Max(maxLenName, arrNames[count].Length);
				count++;
			}
			foreach (PropertyInfo property in properties)
			{
				arrNames[count] = property.Name;
				maxLenName = Math.Max(maxLenName, arrNames[count].Length);
				count++;
			}

			// Now sort the names
			Array.Sort(arrNames, 0, arrNames.Length);

			// Alright, dump out all of the field names with values
			for (int i = 0; i < arrNames.Length; i++)
			{
				bool foundField = false;
				foreach (FieldInfo field in fields)
					if (field.Name == arrNames[i])
					{
						foundField = true;
						// Names are padded to the longest name, so for example "Id" next to "Name"
						// becomes "Id  = ...". The value getter runs twice, once for the null test
						// and once for the text.
						sb.Append(field.Name.PadRight(maxLenName, ' '));
						sb.Append(" = ");
						sb.Append(field.GetValue(value) == null ? "(null)" : field.GetValue(value).ToString());
						sb.Append(" [");
						sb.Append(field.FieldType);
						sb.Append("]\r\n");

						break;
					}

				// If this is not a field, then it is a property, so attempt to find it
				if (foundField == false)
				{
					// Loop through public properties
					foreach (PropertyInfo property in properties)
						if (property.Name == arrNames[i])
						{
							sb.Append(property.Name.PadRight(maxLenName, ' '));
							sb.Append(" = ");
							sb.Append(property.GetValue(value, null) == null ? "(null)" : property.GetValue(value, null).ToString());
							sb.Append(" [");
							sb.Append(property.PropertyType);
							sb.Append("]\r\n");
							break;
						}
				}
			}

			sb.Append(" ");
			return sb.ToString();
		}

		/// <summary>
		/// This function formats a data set into lines.
		/// </summary>
		/// <param name="dataset">The data set to format</param>
		/// <param name="maxRows">The maximum number of rows to encode</param>
		/// <returns>The string representing that has been encoded</returns>
		public static string GetDataSetLines(System.Data.DataSet dataset, int maxRows)
		{
			StringBuilder sb = new StringBuilder();

			foreach (DataTable table in dataset.Tables)
			{
				sb.Append("\r\n");
				sb.Append(GetDataTableLines(table, maxRows));
			}

			// The trailing space matches GetObjectLines, so the result is never an empty string
			// even when the DataSet has no tables.
			sb.Append(" ");

			return sb.ToString();
		}

		/// <summary>
		/// This function formats a data table into lines.
		/// </summary>
		/// <param name="table">The data table to convert</param>
		/// <param name="maxRows">The maximum number of rows to encode</param>
		/// <returns>The string representing the encoded data table</returns>
		public static string GetDataTableLines(System.Data.DataTable table, int maxRows)
		{
			int maxLenName = 0;

			// Validate arguments
			if (maxRows <= 0)
				throw new ArgumentOutOfRangeException("maxRows");
			// maxRows is validated before the null check, so a null table with maxRows 0 still
			// throws.
			if (table == null)
			{
				return "\r\nDataTable is null\r\n";
			}
			else if (table.Rows.Count == 0)
			{
				return "\r\nNo Rows\r\n";
			}

			// Create output string
			System.Text.StringBuilder sb = new System.Text.StringBuilder(table.Rows.Count * 256);
			sb.Append("\r\n");

			// Create array of column names
			string[] names = new string[table.Columns.Count];
			for (int j = 0; j < table.Columns.Count; j++)
			{
				// Column names are used both as display names and as row indexers, since a
				// caption may differ from its column name.
				names[j] = table.Columns[j].ColumnName;
				maxLenName = Math.Max(names[j].Length, maxLenName);
			}

			// Now sort the column names
			Array.Sort(names, 0, names.Length);

			// Count the rows written so far
			int i = 0;

			// Go through the rows and columns and format them correctly
			foreach (DataRow row in table.Rows)
			{
				sb.Append("**Row ");
				sb.Append(i);
				sb.Append(" (");
				sb.Append(row.RowState);
				sb.Append(")\r\n");

				for (int j = 0; j < names.Length; j++)
				{
					sb.Append(names[j].PadRight(maxLenName, ' '));
					sb.Append(" = ");
					// A DBNull value prints "(null)", but the type shown in brackets is still
					// System.DBNull.
					sb.Append((row[names[j]] == System.DBNull.Value) ? "(null)" : row[names[j]].ToString());
					sb.Append(" [");
					sb.Append(row[names[j]].GetType().ToString());
					sb.Append("]\r\n");
				}

				// The counter is increased after the row is written, so with maxRows 3 rows 0, 1
				// and 2 are printed and the loop stops.
				if (++i >= maxRows)
				{
					break;
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// This function formats a data view into lines.
		/// </summary>
		/// <param name="view">The DataView object to format</param>
		/// <param name="maxRows">The maximum number of rows to encode</param>
		/// <returns>The formatted lines of the DataView</returns>
		public static string GetDataViewLines(System.Data.DataView view, int maxRows)
		{
			if (view == null) return "\r\nDataView is null\r\n";

			return GetDataTableLines(view.ToTable(), maxRows);
		}

		/// <summary>
		/// This function formats an XML document.
		/// </summary>
		/// <param name="document">The XML document</param>
		/// <returns>The XML document data as string</returns>
		public static string GetXmlDocumentString(System.Xml.XmlDocument document)
		{
			return document.OuterXml;
		}

		/// <summary>
		/// This function recurses through an XML document and formats the node elements.
		/// </summary>
		/// <param name="root">An XML node</param>
		/// <returns>The XML document as a string</returns>
		private static string RecurseXmlDocument(XmlNode root)
		{
			int i = 0;
			StringBuilder sb = new StringBuilder();
			sb.Append("\r\n");

			if (root is XmlElement)
			{
				sb.Append("\r\nElement Name = " + root.Name);
				foreach (XmlAttribute attrib in root.Attributes)
				{
					i++;
					sb.Append(", Attribute " + i + ": [" + attrib.Name + " = " + attrib.Value + "]");
				}

				// The results of the recursive calls are discarded, so the output holds only this
				// node's own line.
				if (root.HasChildNodes) RecurseXmlDocument(root.FirstChild);
				if (root.NextSibling != null) RecurseXmlDocument(root.NextSibling);
			}
			else if (root is XmlText)
			{
				string strValue = ((XmlText)root).Value;
				sb.Append(", Value = " + strValue);
			}
			else if (root is XmlComment)
			{
				string strValue = root.Value;
				sb.Append(", Value = " + strValue);

				if (root.HasChildNodes) RecurseXmlDocument(root.FirstChild);
				if (root.NextSibling != null) RecurseXmlDocument(root.NextSibling);
			}

			return sb.ToString();
		}

	}
}

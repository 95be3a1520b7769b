using System;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.IO;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace Autodesk.ProcessPower.Common
{
	public class Excel
	{
		// Variable that stores ThreadID
		protected internal Thread m_thread;

		// culture
		protected internal CultureInfo m_culture;

		// Application  
		protected internal object m_excelapp;

		// Workbooks collection for Application 
		protected internal object m_workbooks;

		// A worksheet from workbook from self.__excelApp
		protected internal object m_worksheet;

		// Excel Version
		protected internal object m_version;

		// file path
		protected internal string m_fileName;

		// worksheet name
		protected internal string m_sheetName;

		private static int MAXSHEETNAMELENGTH = 31;
		private static char[] INVALIDSYMBOLS = new char [] { '\\', '/', '?', '*', '[', ']' };

		// ctor
		public Excel(string fileName, string sheetName)
		{
			m_fileName = fileName;
			m_sheetName = sheetName;
		}

		public Excel(string fileName)
		{
			m_fileName = fileName;
		}

		// start an Excel application
		public void InitExcel()
		{

			m_thread = Thread.CurrentThread;
			m_culture = m_thread.CurrentCulture;
			m_thread.CurrentCulture = new CultureInfo("en-US");
			GC.Collect();

			//Start excel and Set Visible property false as required

			Type typ = Type.GetTypeFromProgID("Excel.Application");
			m_excelapp = Activator.CreateInstance(typ);
			m_workbooks = GetProperty(m_excelapp, "Workbooks", null);

			SetProperty(m_excelapp, "DisplayAlerts", false);

			m_version = (int)float.Parse((string)GetProperty(m_excelapp, "Version", null));

		}

		/// <summary>
		/// Open the Workbooks, assume the workbooksID are already in the registry
		/// </summary>
		public void OpenWorkbook()
		{
			try
			{
				object[] args;
				switch ((int)m_version)
				{
					case 9:
						// Excel version 2000, takes 13 input parameters
						args = new object [13];
						break;

					case 10:
					case 11:
					case 12:
						// Excel version 2002, 2003 or 2007, takes 15 input parameters
						args = new object [15];
						break;

					default:
						// later Excel versions, take 15 input parameters
						args = new object [15];
						break;
				}

				args[0] = m_fileName;
				for (int i = 1; i < args.Length; i++)
				{
					args[i] = System.Reflection.Missing.Value;
				}

				args[2] = false;
				m_workbooks = InvokeMethod(m_workbooks, "Open", args);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Get the names of PowerSheets inside an excel file.
		/// </summary>
		/// <returns>sheet names</returns>
		public StringCollection GetSheetNames()
		{
			// a worksheets
			object obworksheets = null;

			// this will be used to store sheet names
			StringCollection additions;

			// make the Excel application invisible
			SetProperty(m_excelapp, "Visible", false);
			SetProperty(m_excelapp, "UserControl", false);

			// get the worksheets
			obworksheets = GetProperty(m_workbooks, "Worksheets", null);

			// issue w/ COM interop when casting any object to int(call explicit)

			//set the maximum worksheet range to consider
			int xlsheetMax = (int)GetProperty(obworksheets, "Count", null);

			// initialize string collection
			additions = new StringCollection();

			object worksheet;
			string worksheetName;
			// for each worksheet in excel
			for (int jj = 1; jj <= xlsheetMax; jj++)
			{
				// get a worksheet and read its name
				worksheet = GetProperty(obworksheets, "Item", jj);
				worksheetName = (string)GetProperty(worksheet, "Name", null);

				// add to the string collection
                additions.Add(worksheetName);
			}
			
			return additions;
		}

		/// <summary>
		/// Gets an Excel worksheet object.  This is a helper function and should not be called
		/// directly.
		/// </summary>
		/// <param name="sheetName">The name of the worksheet to get</param>
		/// <returns>True if the sheet exists and was got otherwise False, the worksheet is stored in
		/// the protected member 'm_worksheet'</returns>
		protected bool GetWorkSheet(string sheetName)
		{

			m_worksheet = null;

			object obworksheets = null;

			if (!String.IsNullOrEmpty(sheetName))
			{
				sheetName = NormalizeSheetName(sheetName);
			}

			// make the Excel application invisible
			SetProperty(m_excelapp, "Visible", false);
			SetProperty(m_excelapp, "UserControl", false);

			// get the worksheets
			obworksheets = GetProperty(m_workbooks, "Worksheets", null);

			// issue w/ COM interop when casting any object to int(call explicit)

			//set the maximum worksheet range to consider
			int xlsheetMax = (int)GetProperty(obworksheets, "Count", null);

			object worksheet;
			string worksheetName;

			// for each worksheet in excel
			for (int jj = 1; jj <= xlsheetMax; jj++)
			{
				// get a worksheet and read its name
				worksheet = GetProperty(obworksheets, "Item", jj);
				worksheetName = (string)GetProperty(worksheet, "Name", null);

				// add
				if (string.Compare(worksheetName, sheetName, true) == 0)
				{
					// get it
					m_worksheet = worksheet;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Save a 'CSV' file from active worksheet 
		/// </summary>
		/// <param name="tempFile">output file path</param>
		protected void SaveasCsv(string tempFile)
		{
			SetProperty(m_excelapp, "StatusBar", "Ready");

			object[] args = null;
			switch ((int)m_version)
			{
				case 9:
					// Excel version 2000, takes 9 input parameters
					args = new object[9];
					break;

				case 10:
				case 11:
				case 12:
					// Excel version 2002, 2003 or 2007, takes 10 input parameters
					args = new object[10];
					break;

				default:
					// Excel version 2000, takes 9 input parameters
					args = new object[9];
					break;
			}

			SetProperty(m_excelapp, "UserControl", false);
			args[0] = tempFile;
			args[1] = 42; // Unicode text file format.
			for (int jj = 2; jj < args.Length; jj++)
			{
				args[jj] = System.Reflection.Missing.Value;
			}

			// save as csv file
			InvokeMethod(m_worksheet, "SaveAs", args);

            SetProperty(m_excelapp, "Visible", false);
		}

		/// <summary>
		/// Terminate the Excel application instance.
		/// </summary>
		public void ExitExcel()
		{
			if (m_workbooks != null)
			{
				InvokeMethod(m_workbooks, "Close", null);
			}
			if (m_excelapp != null)
			{
				InvokeMethod(m_excelapp, "Quit", null);
			}
            
			if (m_workbooks != null)
			{
				ReleaseCOM(m_workbooks);
				m_workbooks = null;
			}
			if (m_excelapp != null)
			{
				ReleaseCOM(m_excelapp);
				m_excelapp = null;
			}

			GC.Collect();
			m_thread.CurrentCulture = m_culture;
		}

		/// <summary>
		/// Helper function for the COM  Reflection
		/// </summary>
		protected void SetProperty(object obj, string sProperty, params object[] args)
		{
			obj.GetType().InvokeMember(sProperty, BindingFlags.SetProperty, null, obj, args);
		}
		/// <summary>
		/// Helper function for the COM  Reflection
		/// </summary>
		protected object GetProperty(object obj, string sProperty, params object[] args)
		{
			return obj.GetType().InvokeMember(sProperty, BindingFlags.GetProperty, null, obj, args);
		}
		/// <summary>
		/// Helper function for the COM  Reflection
		/// </summary>
		protected object InvokeMethod(object obj, string sProperty, params object[] args)
		{
			return obj.GetType().InvokeMember(sProperty, BindingFlags.InvokeMethod, null, obj, args);
		}

		/// <summary>
		/// Creates a string that represents the cell name in Excel from the col and row number.
		/// </summary>
		/// <param name="col">The index of the column</param>
		/// <param name="row">The index of the row</param>
		/// <remarks>This function cannot handle the alphabet for the cell</remarks>
		protected string ExcelCellName(int col, int row)
		{
			return this.ColHeaderName(col) + (row + 1);
		}

		/// <summary>
		/// Generates a col name for excel (0=A)
		/// </summary>
		protected string ColHeaderName(int colNumber)
		{

			string columnPosition = String.Empty;
			if (colNumber < 26)
			{
				columnPosition = ((char)(((int)'A') + (char)colNumber)).ToString();
			}
			else
			{
				columnPosition = ((char)(((int)'A') + (char)((colNumber / 26) - 1))).ToString() + ((char)(((int)'A') + (char)(colNumber % 26))).ToString();
			}

			return columnPosition;

		}

		/// <summary>
		/// Release the COM object 
		/// </summary>
		protected void ReleaseCOM(object o)
		{
			try
			{
				if (o != null)
				{
                    Marshal.ReleaseComObject(o);
				}
			}
			catch (System.Exception)
			{
				// do nothing.
			}
			finally
			{
				o = null;
			}
		}

		public static string NormalizeSheetName(string sname)
		{
			if (sname.Length > MAXSHEETNAMELENGTH)
			{
				sname = sname.Substring(0, MAXSHEETNAMELENGTH);
			}

			int index = -1;
			while ((index = sname.IndexOfAny(Path.GetInvalidFileNameChars())) >= 0)
			{
				sname = sname.Remove(index, 1);
			}

			return sname;
		}

	}
}

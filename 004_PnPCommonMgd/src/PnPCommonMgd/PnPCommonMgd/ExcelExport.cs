/*
 * Exports sheets into a new workbook through late-bound COM calls on the Excel instance that the
 * base class starts, so InitExcel must run first. PrepareForExport creates the destination
 * workbook and cuts it down to one placeholder sheet. AddWorkSheet is then called once per sheet:
 * it opens a tab-delimited temporary file as text, pastes its cells into a new sheet, locks the
 * header row and the read-only columns, and protects that sheet. CompleteExport deletes the
 * placeholder and saves the workbook to m_fileName.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.Common
{
	public class ExcelExport : Excel
	{
		public ExcelExport(string filename, string sheetname)
			: base(filename, sheetname)
		{
		}

		public ExcelExport(string filename)
			: base(filename)
		{
		}

		public void PrepareForExport(out object wbkdst, out object wsafter)
		{
			// Both outputs are cleared first, so a caller sees null for any value not yet reached
			// if a COM call throws.
			wbkdst = null;
			wsafter = null;

			try
			{
                // New workbook
                wbkdst = InvokeMethod(m_workbooks, "Add", null);

                // Workbook contains one worksheet
                object wss = GetProperty(wbkdst, "Worksheets", null);

                int wsscount;
                object wsAdd;
                // Deletes the first sheet until exactly one is left. For example, a new workbook
                // with three sheets loses two. The one that remains is returned as wsafter.
                for (; ; )
                {
                    wsscount = (int)GetProperty(wss, "Count", null);
                    if (wsscount == 1)
                    {
                        break;
                    }

                    wsAdd = GetProperty(wss, "Item", 1);
                    InvokeMethod(wsAdd, "Delete", null);
                }

                // this is temporary
                wsafter = GetProperty(wss, "Item", 1);

			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// ws is expected to be the placeholder from PrepareForExport. Deleting it after the
		/// AddWorkSheet calls leaves only the exported sheets.
		/// </summary>
		public void CompleteExport(object wbkdst, object ws)
		{

            try
            {
                // Delete temporary worksheet
                InvokeMethod(ws, "Delete", null);

                // Save exported workbook as a file
                FileInfo finfo = new FileInfo(m_fileName);
                object o = GetProperty(m_excelapp, "Version", null);
                string verx = (string)o;

                object fformat;
                fformat = Missing.Value;
                // The version string is parsed with the invariant culture. For example, "12.0"
                // gives 12.0, which is >= 12.0. Older versions, or extensions other than .xls and
                // .xlsx, leave fformat as Missing, so Excel chooses the format.
                bool newVersion = double.Parse(verx, System.Globalization.CultureInfo.InvariantCulture) >= 12.0;
                if (newVersion && string.Compare(finfo.Extension, ".xls", true) == 0)
                {
                    fformat = 56; // Workbook Normal 97-2003
                }
                if (newVersion && string.Compare(finfo.Extension, ".xlsx", true) == 0)
                {
                    fformat = 51; // Workbook Default
                }

                // SaveAs takes its arguments by position: file name, format, then the access mode
                // in the seventh slot.
                object[] args = new object[] {
											   m_fileName,
											   fformat,	
											   System.Reflection.Missing.Value,
											   System.Reflection.Missing.Value,
											   System.Reflection.Missing.Value,
											   System.Reflection.Missing.Value,
											   1, // access mode: no change
											   System.Reflection.Missing.Value,
											   System.Reflection.Missing.Value,
											   System.Reflection.Missing.Value,
											   System.Reflection.Missing.Value,
											   System.Reflection.Missing.Value  };
                InvokeMethod(wbkdst, "SaveAs", args);
            }
            catch (Exception ex)
            {
                throw ex;
            }
		}

		/// <summary>
		/// wbks is the Workbooks collection that the temporary file opens into, and wbkdst is the
		/// destination workbook. ReadOnlyCols is walked in enumeration order, and each entry stands
		/// for the next column from the left.
		/// </summary>
		public void AddWorkSheet(object wbks, string tempFname, string wsname, object wbkdst, Dictionary<string, bool> ReadOnlyCols)
		{
			object wbkAdd = null;
			object wbOpen = null;
            object refWss = null;

            try
			{
				// First set all column formats as text
				PnPImportSource psource = new PnPCsvImportSource(tempFname, string.Empty, true);
				psource.Prepare(null);
				int colCount = psource.getPropertyNames().Count;
				psource.Dispose();
				object[] overrideArray = new object[colCount];
				for (int i = 0; i < overrideArray.Length; i++)
				{
					overrideArray[i] = new object[] { i + 1, 2 }; // col index, col format text
				}

				// Open Temporary csv file.
				object[] args = new object[] { tempFname,
												System.Reflection.Missing.Value,
												System.Reflection.Missing.Value,
												1, // delimited
												1, 
												System.Reflection.Missing.Value,
												true,   // tab delimiter
												System.Reflection.Missing.Value, 
												System.Reflection.Missing.Value,
												System.Reflection.Missing.Value,
												System.Reflection.Missing.Value,
												System.Reflection.Missing.Value,
												overrideArray,  // override text in all columns
												System.Reflection.Missing.Value, 
												System.Reflection.Missing.Value,
												System.Reflection.Missing.Value,
												System.Reflection.Missing.Value,
												System.Reflection.Missing.Value,};

				// The workbook that OpenText just opened is taken as the last item of the
				// collection.
				InvokeMethod(wbks, "OpenText", args);
				int wbscount = (int)GetProperty(wbks, "Count", null);
				wbOpen = GetProperty(wbks, "Item", wbscount);

				object wbs = GetProperty(wbkdst, "Worksheets", null);   // Worksheets property
				// wbkAdd holds the new worksheet that Worksheets.Add returns in the destination
				// workbook.
				wbkAdd = InvokeMethod(wbs, "Add", null);

				// Get the single sheet in csv workbook
				refWss = GetProperty(wbOpen, "Worksheets", null);
				object wsopen = GetProperty(refWss, "Item", 1);

				// Select the csv worksheet
				InvokeMethod(wsopen, "Select", null);

				// Copy the cells to clipboard and paste in temporary workbook, this preserves text
				object refCells = GetProperty(wsopen, "Cells", null);
				// Copy goes through the system clipboard, and Paste then drops the cells into
				// wbkAdd.
				InvokeMethod(refCells, "Copy", null);
                refCells = null;
                InvokeMethod(wbkAdd, "Paste", null);

                SetProperty(wbkAdd, "Name", wsname);

                refCells = null;
				object refRange = null;

                // prepare for protecting sheet with unlocked columns
				refRange = GetProperty(wbkAdd, "UsedRange", null);
                refCells = GetProperty(refRange, "Rows", null);
                int rowcount = (int)GetProperty(refCells, "Count", null);
                refCells = GetProperty(refRange, "Columns", null);
                int colcount = (int)GetProperty(refCells, "Count", null);

				// unprotect all cells
				refCells = GetProperty(wbkAdd, "Cells", null);
				InvokeMethod(refCells, "ClearNotes", null);
                SetProperty(refCells, "Locked", false);

				// protect the cells based on selection
                refRange = GetProperty(wbkAdd, "Range", ExcelCellName(0, 0), ExcelCellName(colcount - 1, 0));
                SetProperty(refRange, "Locked", true);

				int index = 0;
				foreach (KeyValuePair<string, bool> col in ReadOnlyCols)
				{
					if (col.Value)
					{
						// Locks this column from row 2 to the last used row. For example, index 0
						// and rowcount 10 give "A2" to "A10".
						refRange = GetProperty(wbkAdd, "Range", ExcelCellName(index, 1), ExcelCellName(index, rowcount - 1));
						SetProperty(refRange, "Locked", true);
					}

					index++;
				}

				InvokeMethod(wbkAdd, "Protect", System.Reflection.Missing.Value,       // DrawingObjects (optional) 
												false,      // Contents (optional) 
												System.Reflection.Missing.Value,       // Scenarios (optional) 
												System.Reflection.Missing.Value,       // UserInterfaceOnly (optional) 
												System.Reflection.Missing.Value,       // Password (optional) 
												true,       // AllowFormattingCells (optional) 
												true,       // AllowFormattingColumns (optional) 
												System.Reflection.Missing.Value,       // AllowFormattingRows (optional)
												System.Reflection.Missing.Value,       // AllowInsertingColumns (optional)
												true,       // AllowInsertingRows (optional)
												System.Reflection.Missing.Value,       // AllowInsertingHyperlinks (optional) 
												System.Reflection.Missing.Value,       // AllowDeletingColumns (optional) 
												true,       // AllowDeletingRows (optional) 
												System.Reflection.Missing.Value,       // AllowSorting (optional) 
												System.Reflection.Missing.Value,       // AllowFiltering (optional) 
												System.Reflection.Missing.Value);      // AllowUsingPivotTables (optional) 


				// The first argument, false, closes the temporary workbook without saving. Setting
				// wbOpen to null afterwards keeps the finally block from closing it a second time.
				args = new object[] { false, System.Reflection.Missing.Value, System.Reflection.Missing.Value };   // close temporary workbook
				InvokeMethod(wbOpen, "Close", args);
				wbOpen = null;

				// Selects A1 on the new sheet.
				object wscell = GetProperty(wbkAdd, "Range", ExcelCellName(0, 0));
				InvokeMethod(wscell, "Select", null);
				wscell = null;
 
			}
			finally
			{
				// close temporary workbook
				if (wbOpen != null)
				{
					// Only runs when an exception happened before the normal close. The temporary
					// workbook is closed without saving either way.
					object[] args = new object[] { false, System.Reflection.Missing.Value, System.Reflection.Missing.Value };   // close temporary workbook
					InvokeMethod(wbOpen, "Close", args);
					wbOpen = null;
				}
			}
		}
	}
}

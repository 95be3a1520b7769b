using System;
using System.Reflection;

namespace Autodesk.ProcessPower.Common
{
	/// <summary>
	/// Works on one workbook and sheet in an Excel instance that Prepare starts and Close ends.
	/// </summary>
	public class ExcelHelper : Excel
	{
		// ctor
		public ExcelHelper(string FileName)
			: base(FileName)
		{
		}

		public ExcelHelper(string FileName, string SheetName)
			: base(FileName, SheetName)
		{
		}

		// start a Excel application and load a workbook
		public void Prepare()
		{
			// Excel must be running before a workbook can be opened.
			InitExcel();
			OpenWorkbook();
		}

		// Detect if excel workbook has a sheet
		public bool Contains(string SheetName)
		{ 
			return GetWorkSheet(SheetName);
		}

		/// <summary>
		/// Protects the current worksheet.
		/// </summary>
		/// <param name="bProtected">whether formatting, inserting and deleting rows stay allowed</param>
		public void ProtectSheet(bool bProtected)
		{
			// the current worksheet
			// protect the worksheet, and allow to deleting rows
			InvokeMethod(m_worksheet, "Protect", System.Reflection.Missing.Value,       // DrawingObjects (optional) 
													false,      // Contents (optional) 
													System.Reflection.Missing.Value,       // Scenarios (optional) 
													System.Reflection.Missing.Value,       // UserInterfaceOnly (optional) 
													System.Reflection.Missing.Value,       // Password (optional) 
													bProtected,       // AllowFormattingCells (optional) 
													bProtected,       // AllowFormattingColumns (optional) 
													System.Reflection.Missing.Value,       // AllowFormattingRows (optional) 
													System.Reflection.Missing.Value,       // AllowInsertingColumns (optional)
													bProtected,// AllowInsertingRows (optional) 
													System.Reflection.Missing.Value,       // AllowInsertingHyperlinks (optional) 
													System.Reflection.Missing.Value,       // AllowDeletingColumns (optional) 
													bProtected,// AllowDeletingRows (optional) 
													System.Reflection.Missing.Value,       // AllowSorting (optional) 
													System.Reflection.Missing.Value,       // AllowFiltering (optional) 
													System.Reflection.Missing.Value);      // AllowUsingPivotTables (optional) 
		}

		// remove one row from the sheet
		public bool DeleteRow(string SheetName, int rowId)
		{
			// A missing sheet is the only case that returns false; failures inside Excel throw
			// instead.
			if (!Contains(SheetName))
			{
				return false;
			}

			string cellRowPosition;

			// get the current name
			string CurrentName = (string)GetProperty(m_worksheet, "Name", null);

			// get the worksheet range area
			object refRange = GetProperty(m_worksheet, "UsedRange", null);
            object refColumns = GetProperty(refRange, "Columns", null);

			// detemine the total count of column headers
			int totalColumns = (int)GetProperty(refColumns, "Count", null);

			// inspect to see what area to be copied based on the headers.
			cellRowPosition = ExcelCellName(0, rowId);
			// The deleted range covers only the used columns of row rowId, not the whole sheet
			// row.
			string cellColPositionEnd = ExcelCellName(totalColumns - 1, rowId);


			// prepare the source range to copy to the new area

			refRange = GetProperty(m_worksheet, "Range", cellRowPosition, cellColPositionEnd);

			// protect the sheet without allowances
			ProtectSheet(false);

			// if the range is locked unlock it
			bool locked = (bool)GetProperty(refRange, "Locked", null);
			if (locked)
			{
				SetProperty(refRange, "Locked", false);
			}

			// delete a row
			InvokeMethod(refRange, "Delete", null);

			// Formatting and row insert/delete are allowed again once the delete is done.
			ProtectSheet(true);

			// Save Workbook 
			InvokeMethod(m_workbooks, "Save", null);

			return true;

		}

		/// <summary>
		/// Close the Excel application instance
		/// </summary>
		public void Close()
		{
			ExitExcel();
		}
	}
}

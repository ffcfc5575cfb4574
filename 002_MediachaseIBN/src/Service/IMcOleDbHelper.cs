/*
 * Contract for loading an Excel file, given by name, into a DataSet.
 */
using System;
using System.Data;
using System.Data.OleDb;

using Mediachase.IBN;

namespace Mediachase.IBN.Service
{
	public interface IMcOleDbHelper
	{
        DataSet ConvertExcelToDataSet(String FileName);
	}
}

/*
 * Exposes SQL Server helpers to a Windows Installer host through the static `Module` class, whose
 * `MsiGetPropertyW`, `MsiSetPropertyW`, `MessageBoxW` and C runtime entry points are bound by
 * P/Invoke. The `StartSqlService` and `CheckSqlVersion` entry points take an installer handle but
 * never read it: each one calls `SqlValidator.StartSqlService` and returns 0.
 * `SqlValidator.Validate` takes raw UTF-16 pointers for the connection details. It reports its
 * progress as an integer stage, and it writes the server version through the out-pointers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.ServiceProcess;

#pragma warning disable CS1591, CS1572, CS1573, CS0465, CS0649, CS8981, MEN011

/// <summary>
/// Empty type used only as the pointee of window-handle pointers, so handles stay opaque.
/// </summary>
internal struct HWND__
{
}

internal class Module
{
    [DllImport("C:\\WINDOWS\\system32\\MSI.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern void delete(void* ptr);

    [DllImport("C:\\WINDOWS\\system32\\MSI.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern uint MsiGetPropertyW(uint hInstall, ushort* szName, ushort* szValueBuf, uint* pcchValueBuf);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern void* @new(uint size);

    [DllImport("C:\\WINDOWS\\system32\\MSI.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern uint MsiSetPropertyW(uint hInstall, ushort* szName, ushort* szValue);

    [DllImport("USER32.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern int MessageBoxW(HWND__* hWnd, ushort* lpText, ushort* lpCaption, uint uType);

    [DllImport("USER32.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern int SetForegroundWindow(HWND__* hWnd);

    [DllImport("USER32.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern HWND__* GetDesktopWindow();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern uint wcslen(ushort* str);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern int wcscpy_s(void* dest, uint dest_size, void* src);

    /// <summary>
    /// Returns 0 only when the service call completes; an exception from the service controller
    /// propagates to the caller instead.
    /// </summary>
    public unsafe static uint StartSqlService(uint hInstall)
    {
        CustomActionsNet.SqlValidator.StartSqlService();
        return 0u;
    }

    /// <summary>
    /// The desktop window is brought forward and passed as the owner, so the message box is
    /// parented to the desktop.
    /// </summary>
    public unsafe static int MsgBox(ushort* lpText, ushort* lpCaption, uint uType)
    {
        HWND__* handle = GetDesktopWindow();
        SetForegroundWindow(handle);
        return MessageBoxW(handle, lpText, lpCaption, uType);
    }

    public unsafe static uint CheckSqlVersion(uint hInstall)
    {
        CustomActionsNet.SqlValidator.StartSqlService();
        return 0u;
    }

    /// <summary>
    /// Reads the pointer slot as a 32-bit int, hands a non-zero address to `delete`, then zeroes
    /// the slot so a repeated call on the same slot does nothing.
    /// </summary>
    public unsafe static void FreeString(ushort** sz)
    {
        uint address = (uint)(*(int*)sz);
        if (address != 0)
        {
            delete((void*)address);
            *(int*)sz = 0;
        }
    }

    /// <summary>
    /// Same steps as `FreeString`.
    /// </summary>
    public unsafe static void FreeStringW(ushort** sz)
    {
        uint address = (uint)(*(int*)sz);
        if (address != 0)
        {
            delete((void*)address);
            *(int*)sz = 0;
        }
    }
}

namespace CustomActionsNet
{
    public class SqlValidator
    {
        /// <summary>
        /// Acts only when the service is Stopped; any other state, such as StartPending or Paused,
        /// is left unchanged.
        /// </summary>
        public static void StartSqlService()
        {
            ServiceController service = new ServiceController("MSSQLSERVER");
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                service.Start();
                // Blocks for up to two minutes; if the service is not Running by then,
                // `WaitForStatus` throws and the exception reaches the caller.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
            }
        }

        /// <summary>
        /// Returns the last stage reached: 0 if the connection failed to open, 1 if opened, 2 if
        /// the version was read, 3 if it had at least three dotted parts and all three parsed, and
        /// 4 if the named database exists.
        /// </summary>
        public unsafe int Validate(ushort* szServer, ushort* szUser, ushort* szPassword, ushort* szDatabase, int* pMajorVersion, int* pMinorVersion, int* pBuildNumber)
        {
            int stage = 0;
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = new string((char*)szServer);
            builder.UserID = new string((char*)szUser);
            builder.Password = new string((char*)szPassword);
            // The connection always targets master, because the requested database is only looked
            // up by name, not opened.
            builder.InitialCatalog = "master";
            using (SqlConnection sqlConnection = new SqlConnection(builder.ConnectionString))
            {
                try
                {
                    sqlConnection.Open();
                    stage = 1;
                    SqlCommand sqlCommand = new SqlCommand("SELECT SERVERPROPERTY('productversion')", sqlConnection);
                    string version = sqlCommand.ExecuteScalar().ToString();
                    stage = 2;
                    // Example: "15.0.2000.5" splits into four parts, which gives major 15, minor
                    // 0, build 2000. A two-part string leaves the stage at 2 and writes nothing.
                    string[] parts = version.Split(".".ToCharArray());
                    if (parts.Length >= 3)
                    {
                        *pMajorVersion = int.Parse(parts[0]);
                        *pMinorVersion = int.Parse(parts[1]);
                        *pBuildNumber = int.Parse(parts[2]);
                        stage = 3;
                        // Reuses the same command object; the name is passed as a parameter rather
                        // than joined into the SQL text.
                        sqlCommand.CommandText = "SELECT name FROM sysdatabases WHERE name = @name";
                        sqlCommand.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = new string((char*)szDatabase);
                        IDataReader dataReader = sqlCommand.ExecuteReader();
                        if (dataReader.Read())
                        {
                            stage = 4;
                        }
                        dataReader.Close();
                    }
                }
                catch (Exception)
                {
                }
                // The return sits inside the `using` block, so the connection is disposed after
                // the stage value is taken.
                return stage;
            }
        }
    }
}

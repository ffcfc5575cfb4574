using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.ServiceProcess;

#pragma warning disable CS1591, CS1572, CS1573, CS0465, CS0649, CS8981, MEN011

internal struct HWND__
{
}

internal class Module
{
    [DllImport("C:\\WINDOWS\\system32\\MSI.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern void delete(void* p0);

    [DllImport("C:\\WINDOWS\\system32\\MSI.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern uint MsiGetPropertyW(uint p0, ushort* p1, ushort* p2, uint* p3);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern void* @new(uint p0);

    [DllImport("C:\\WINDOWS\\system32\\MSI.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern uint MsiSetPropertyW(uint p0, ushort* p1, ushort* p2);

    [DllImport("USER32.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern int MessageBoxW(HWND__* p0, ushort* p1, ushort* p2, uint p3);

    [DllImport("USER32.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern int SetForegroundWindow(HWND__* p0);

    [DllImport("USER32.DLL", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern HWND__* GetDesktopWindow();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern uint wcslen(ushort* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = false, PreserveSig = true, SetLastError = false)]
    public unsafe static extern int wcscpy_s(void* p0, uint p1, void* p2);

    public unsafe static uint StartSqlService(uint hInstall)
    {
        CustomActionsNet.SqlValidator.StartSqlService();
        // Always returns 0, so the installer carries on whatever the service start did.
        return 0u;
    }

    public unsafe static int MsgBox(ushort* lpText, ushort* lpCaption, uint uType)
    {
        // The desktop window is brought to the foreground and used as owner, so the box is not
        // hidden behind installer windows.
        HWND__* handle = GetDesktopWindow();
        SetForegroundWindow(handle);
        return MessageBoxW(handle, lpText, lpCaption, uType);
    }

    public unsafe static uint CheckSqlVersion(uint hInstall)
    {
        CustomActionsNet.SqlValidator.StartSqlService();
        return 0u;
    }

    public unsafe static void GalneLin(ushort** sz)
    {
        // Reads the pointer as a 32-bit value, so this assumes a 32-bit process.
        uint num = (uint)(*(int*)sz);
        if (num != 0)
        {
            // The slot is zeroed after freeing, so a second call on the same pointer does nothing.
            delete((void*)num);
            *(int*)sz = 0;
        }
    }

    public unsafe static void GalneLinW(ushort** sz)
    {
        uint num = (uint)(*(int*)sz);
        if (num != 0)
        {
            delete((void*)num);
            *(int*)sz = 0;
        }
    }
}

namespace CustomActionsNet
{
    public class SqlValidator
    {
        public static void StartSqlService()
        {
            ServiceController service = new ServiceController("MSSQLSERVER");
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
            }
        }

        /// <summary>
        /// Returns how far the check got: 0 = no connection, 1 = connected, 2 = version read, 3 =
        /// version parsed into the outputs, 4 = the named database exists. Any exception stops at
        /// the last stage reached.
        /// </summary>
        public unsafe int Validate(ushort* szServer, ushort* szUser, ushort* szPassword, ushort* szDatabase, int* pMajorVersion, int* pMinorVersion, int* pBuildNumber)
        {
            int num = 0;
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = new string((char*)szServer);
            builder.UserID = new string((char*)szUser);
            builder.Password = new string((char*)szPassword);
            // Connects to master so the login can succeed even when the requested database does
            // not exist yet; its existence is tested separately below.
            builder.InitialCatalog = "master";
            string text = builder.ConnectionString;
            using (SqlConnection sqlConnection = new SqlConnection(text))
            {
                try
                {
                    sqlConnection.Open();
                    num = 1;
                    SqlCommand sqlCommand = new SqlCommand("SELECT SERVERPROPERTY('productversion')", sqlConnection);
                    object obj = sqlCommand.ExecuteScalar().ToString();
                    string text2 = string.Empty;
                    if (obj != null)
                    {
                        text2 = obj.ToString();
                    }
                    num = 2;
                    string[] array = text2.Split(".".ToCharArray());
                    // With fewer than three dot-separated parts the outputs stay untouched and the
                    // result stays 2. An int.Parse failure is caught and also leaves 2, though
                    // earlier outputs may already be written.
                    if (array.Length >= 3)
                    {
                        string text3 = array[0];
                        string text4 = array[1];
                        string text5 = array[2];
                        *pMajorVersion = int.Parse(text3);
                        *pMinorVersion = int.Parse(text4);
                        *pBuildNumber = int.Parse(text5);
                        num = 3;
                        sqlCommand.CommandText = "SELECT name FROM sysdatabases WHERE name = @name";
                        // The name is passed as a parameter rather than spliced into the SQL. The
                        // 128-character NVarChar fits a database name.
                        sqlCommand.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = new string((char*)szDatabase);
                        IDataReader dataReader = sqlCommand.ExecuteReader();
                        if (dataReader.Read())
                        {
                            num = 4;
                        }
                        // The reader is closed before the using block disposes the connection.
                        dataReader.Close();
                    }
                }
                catch (Exception)
                {
                }
                return num;
            }
        }
    }
}

#!/bin/sh
# Puts in place what IbnServer's install leaves behind but cannot reach on this machine, since it
# stops at the IIS step and rolls back: the main database from tools/dbmain.sql, and the registry
# values of its UpdateRegistry step in Mono's registry ($MONO_REGISTRY_PATH, else
# /etc/mono/registry), where InstallationParams, Admin and IBNInfo read them.
# Usage: finish-install.sh INSTALLDIR SQLSERVER DATABASE USER [PASSWORD [IBN_PASSWORD [WEB_SERVER_NUMBER]]]
set -e
[ $# -ge 4 ] || { sed -n 6p "$0"; exit 1; }
dir=$(cd "$1" && pwd)
IBN_S="$2" IBN_DB="$3" IBN_U="$4" IBN_P="${5:-}" IBN_SCRIPT="$dir/tools/dbmain.sql" csharp -r:System.Data -e '
	System.Func<string, string> v = System.Environment.GetEnvironmentVariable;
	try
	{
		var con = new System.Data.SqlClient.SqlConnection(string.Format("Data source={0};User Id={1};Password={2};Initial catalog=master", v("IBN_S"), v("IBN_U"), v("IBN_P")));
		con.Open();
		new System.Data.SqlClient.SqlCommand("CREATE DATABASE [" + v("IBN_DB").Replace("]", "]]") + "]", con).ExecuteNonQuery();
		con.ChangeDatabase(v("IBN_DB"));
		foreach (string batch in System.Text.RegularExpressions.Regex.Split(System.IO.File.ReadAllText(v("IBN_SCRIPT")), "^GO\\s*$", System.Text.RegularExpressions.RegexOptions.Multiline))
			if (batch.Trim().Length > 0)
				new System.Data.SqlClient.SqlCommand(batch, con).ExecuteNonQuery();
		con.Close();
	}
	catch (System.Exception ex)
	{
		System.Console.Error.WriteLine(ex.Message);
		System.Environment.Exit(1);
	}'
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/mediachase/instant business network/4.1/server/install"
mkdir -p "$key"
value() {
	printf '<value name="%s" type="string">%s</value>\n' "$1" "$(printf '%s' "$2" | sed 's/&/\&amp;/g; s/</\&lt;/g; s/>/\&gt;/g')"
}
{
	echo "<values>"
	value INSTALLDIR "$dir/"
	value INSTALLDIR_WEB "$dir/Web/"
	value MC_SQL_SERVER "$2"
	value MC_SQL_DATABASE "$3"
	value MC_SQL_USER "$4"
	value MC_SQL_PASSWORD "${5:-}"
	value IBN_SQL_PASSWORD "${6:-}"
	value MC_WEB_SERVER_NUMBER "${7:-1}"
	echo "</values>"
} > "$key/values.xml"

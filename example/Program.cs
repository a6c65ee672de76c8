// Example caller: logs in with the settings of LoadParametros, then prints the attributes of an account.
// dotnet run --project example -- "Domain|ADPath|ADUsersPath|TipoAuth|UserName|Password" account
using System;
using System.Collections;
using _UtilLDAP;

string Mensaje = "", Traza = "";
cLDAPHandler ldap = new cLDAPHandler();
// LoadParametros is skipped when fewer than two arguments are given, so the usage line then
// carries an empty Mensaje.
if (args.Length < 2 || !ldap.LoadParametros(args[0], ref Mensaje))
{
    Console.Error.WriteLine("uso: example \"Domain|ADPath|ADUsersPath|TipoAuth|UserName|Password\" cuenta " + Mensaje);
    return 2;
}

// The login outcome is only printed and kept for the exit code; the search below runs whatever it
// returned.
eLoginResult login = cUtilLDAP.Login(ldap.Domain, ldap.ADPath, ldap.UserName, ldap.Password, ldap.ADUsersPath, ref Mensaje);
Console.WriteLine("Login: " + login + " " + Mensaje);

string[] propiedades = { "cn", "distinguishedName", "userAccountControl", "info" };
Hashtable cuentas = ldap.BuscarEnLDap("(sAMAccountName=" + args[1] + ")", propiedades, ldap.NBAcountProperty, ref Mensaje, ref Traza);
if (cuentas == null)
{
    Console.WriteLine("BuscarEnLDap: " + Mensaje);
    return 1;
}
foreach (cResultItem cuenta in cuentas.Values)
{
    Console.WriteLine(cuenta.id);
    foreach (string p in propiedades) Console.WriteLine("  " + p + ": " + cuenta.Propiedades[p]);
}
// Exit code 0 only when the search gave a result and the login was LOGIN_OK, 1 otherwise, and 2
// for bad arguments.
return login == eLoginResult.LOGIN_OK ? 0 : 1;

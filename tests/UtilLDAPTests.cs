// Tests of the jobs of ../shared/jobs.md against the directory of scripts/start-dc.sh.
using System.Collections;
using System.DirectoryServices;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using _UtilLDAP;
using Xunit;

/// <summary>
/// Each Fact runs against the live directory, so all of them fail together if it is down; they
/// check return values and the text left in the Mensaje and Traza fields.
/// </summary>
public class UtilLDAPTests
{
    // El directorio de scripts/start-dc.sh y sus cuentas de ejemplo
    const string Servidor = "127.0.0.1";
    const string ADPath = "LDAP://" + Servidor;
    /// <summary>
    /// Container of the sample accounts; OtraCarpeta is a container without them, used to get
    /// LOGIN_USER_DOESNT_EXIST.
    /// </summary>
    const string ADUsersPath = "CN=Users,DC=example,DC=test";
    const string OtraCarpeta = "OU=Domain Controllers,DC=example,DC=test";
    const string Dominio = "EXAMPLE";
    const string Usuario = "jdoe";
    const string Clave = "Jd0e.Pass2026";
    /// <summary>
    /// A second account whose logins are all expected to give LOGIN_EXCEPTION even with its own
    /// password.
    /// </summary>
    const string Inactivo = "mruiz";
    const string ClaveInactivo = "Mru1z.Pass2026";
    /// <summary>
    /// Address with no LDAP server behind it; every login aimed there is expected to give
    /// LOGIN_TIMEOUT.
    /// </summary>
    const string Caido = "127.0.0.1:1";
    /// <summary>
    /// Expected text of the active account's info attribute, compared both as a string and as UTF-8
    /// bytes.
    /// </summary>
    const string ClavePublica = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIHvQ3ZbO6S0oXJgqG7cTn1m2hJ8r4aLkXw9uPq5sVdEf jdoe@example.test";

    /// <summary>
    /// Reset for every test, because xUnit builds a new class instance for each Fact.
    /// </summary>
    string Mensaje = "", Traza = "";

    /// <summary>
    /// Builds a handler on the users container with the "none" authentication name; a wrong
    /// password gives a handler whose directory operations are refused.
    /// </summary>
    static cLDAPHandler Handler(string password = Clave)
    {
        cLDAPHandler h = new cLDAPHandler();
        h.LoadDI(Dominio, ADPath, Usuario, password, ADUsersPath, "none");
        return h;
    }

    [Fact]
    public void LoadParametros_SetsFieldsInOrder_BlankOrNullIsFalse()
    {
        cLDAPHandler h = new cLDAPHandler();
        // Fields are taken in order from six pipe-separated parts: domain, path, users path, auth
        // type, user name, password.
        Assert.True(h.LoadParametros("D|LDAP://h|CN=Users|none|u|p", ref Mensaje));
        Assert.Equal(new[] { "D", "LDAP://h", "CN=Users", "none", "u", "p" },
            new[] { h.Domain, h.ADPath, h.ADUsersPath, h.TipoAuth, h.UserName, h.Password });
        Assert.False(h.LoadParametros("  ", ref Mensaje));
        Assert.False(h.LoadParametros(null, ref Mensaje));
    }

    [Fact]
    public void LoadDI_OpensEntryOnUsersPathWithCredentials()
    {
        cLDAPHandler h = Handler();
        Assert.Equal(ADPath + "/" + ADUsersPath, h.MyDirectoryEntry.Path);
        Assert.Equal(Dominio + "\\" + Usuario, h.MyDirectoryEntry.Username);
        Assert.Equal(AuthenticationTypes.None, h.MyDirectoryEntry.AuthenticationType);
        // Reading NativeObject binds and reads the container, so bad credentials or a wrong path
        // would throw here.
        Assert.NotNull(h.MyDirectoryEntry.NativeObject);
    }

    [Fact]
    public void BuildConditions_SkipsBlankAndStripsParentheses_SearchFindsUser()
    {
        cLDAPHandler h = Handler();
        // The parenthesized value loses its parentheses and the blank cn value is left out,
        // leaving a single condition.
        string condiciones = h.BuildConditions(new Hashtable { { "sAMAccountName", "(" + Usuario + ")" }, { "cn", " " } });
        Assert.Equal("(sAMAccountName=" + Usuario + ")", condiciones);

        SearchResultCollection result = h.SearchXLDAPFormat(condiciones);
        Assert.Single(result);
        // Property names are matched ignoring case, so the lower-case name finds sAMAccountName.
        Assert.Equal(Usuario, result[0].GetDirectoryEntry().Properties["samaccountname"].Value);
    }

    [Fact]
    public void BuscarEnLDap_GivesAskedPropertiesByAccount_RefusedIsNull()
    {
        // The OR filter matches both accounts, and the result is keyed by each one's
        // sAMAccountName value, the property named in the last non-ref argument.
        Hashtable r = Handler().BuscarEnLDap("(|(sAMAccountName=" + Usuario + ")(sAMAccountName=" + Inactivo + "))",
            new[] { "info", "userAccountControl" }, "sAMAccountName", ref Mensaje, ref Traza);
        Assert.Equal(2, r.Count);
        cResultItem jdoe = (cResultItem)r[Usuario], mruiz = (cResultItem)r[Inactivo];
        Assert.Equal(ClavePublica, jdoe.Propiedades["info"]);
        // An attribute the account lacks comes back as an empty string, and a numeric one like
        // userAccountControl as text.
        Assert.Equal("", mruiz.Propiedades["info"]);
        Assert.Equal("514", mruiz.Propiedades["userAccountControl"]);

        // With a wrong password the search gives null and leaves an error text in Mensaje.
        Assert.Null(Handler("mala").BuscarEnLDap("(sAMAccountName=" + Usuario + ")", new[] { "cn" }, "", ref Mensaje, ref Traza));
        Assert.NotEqual("", Mensaje);
    }

    [Fact]
    public void BuscarClavePublicaEnLDap_GivesUtf8OfAttribute_NoneIsNull()
    {
        cLDAPHandler h = Handler();
        // The attribute's text comes back as its UTF-8 bytes.
        Assert.Equal(Encoding.UTF8.GetBytes(ClavePublica),
            h.BuscarClavePublicaEnLDap("(sAMAccountName=" + Usuario + ")", "info", "sAMAccountName", ref Mensaje, ref Traza));
        // un valor binario da sus bytes tal cual
        Assert.Equal(h.SearchXLDAPFormat("(sAMAccountName=" + Usuario + ")")[0].GetDirectoryEntry().Properties["objectSid"].Value,
            h.BuscarClavePublicaEnLDap("(sAMAccountName=" + Usuario + ")", "objectSid", "sAMAccountName", ref Mensaje, ref Traza));
        // An account without the attribute gives null.
        Assert.Null(h.BuscarClavePublicaEnLDap("(sAMAccountName=" + Inactivo + ")", "info", "sAMAccountName", ref Mensaje, ref Traza));
    }

    [Fact]
    public void SerializeObject_RoundTrips_NotSerializableIsNull()
    {
        cLDAPHandler h = Handler();
        string base64 = cLDAPHandler.SerializeObject(h);
        // The Base64 string holds a BinaryFormatter stream of the handler; decoding it the same
        // way gives the copy.
        cLDAPHandler copia = (cLDAPHandler)new BinaryFormatter().Deserialize(new MemoryStream(System.Convert.FromBase64String(base64)));
        Assert.Equal(Usuario, copia.UserName);
        // The copy keeps the plain fields but not the directory entry.
        Assert.Null(copia.MyDirectoryEntry);
        // A cUtilLDAP instance gives null rather than an exception.
        Assert.Null(cLDAPHandler.SerializeObject(new cUtilLDAP()));
    }

    [Fact]
    public void AuthenticationTypeNames_MapToEnums_DefaultForNullOrUnknown()
    {
        // Names are trimmed before matching; SecureSocketsLayer gives Encryption, and null or an
        // unknown name falls back to Secure.
        Assert.Equal(AuthenticationTypes.None, cUtilLDAP.Authenticationtype(" None "));
        Assert.Equal(AuthenticationTypes.Encryption, cUtilLDAP.Authenticationtype("SecureSocketsLayer"));
        Assert.Equal(AuthenticationTypes.Secure, cUtilLDAP.Authenticationtype(null));
        Assert.Equal(AuthenticationTypes.Secure, cUtilLDAP.Authenticationtype("otro"));
        // AuthType matches names regardless of case and falls back to Negotiate for null or
        // unknown names.
        Assert.Equal(System.DirectoryServices.Protocols.AuthType.Basic, cUtilLDAP.AuthType("BASIC"));
        Assert.Equal(System.DirectoryServices.Protocols.AuthType.Negotiate, cUtilLDAP.AuthType(null));
        Assert.Equal(System.DirectoryServices.Protocols.AuthType.Negotiate, cUtilLDAP.AuthType("otro"));
    }

    [Fact]
    public void Login0_ValidatesCredentialsWithDomain()
    {
        Assert.Equal(eLoginResult.LOGIN_OK, cUtilLDAP.Login0_(Servidor, Dominio + "\\" + Usuario, Clave, ref Mensaje, ref Traza));
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login0_(Servidor, Usuario + "@example.test", "mala", ref Mensaje, ref Traza));
        Assert.Equal("El usuario y contraseña no son válidos.", Mensaje);
        // A password of only whitespace counts as missing.
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login0_(Servidor, Usuario, " ", ref Mensaje, ref Traza));
        Assert.Equal("La password es obligatoria", Mensaje);
        // The unreachable address gives LOGIN_TIMEOUT rather than LOGIN_EXCEPTION.
        Assert.Equal(eLoginResult.LOGIN_TIMEOUT, cUtilLDAP.Login0_(Caido, Usuario, Clave, ref Mensaje, ref Traza));
    }

    [Fact]
    public void Login_ChecksUserUnderUsersPath()
    {
        Assert.Equal(eLoginResult.LOGIN_OK, cUtilLDAP.Login(Dominio, ADPath, Usuario, Clave, ADUsersPath, ref Mensaje));
        // Right credentials but a container without the user give LOGIN_USER_DOESNT_EXIST.
        Assert.Equal(eLoginResult.LOGIN_USER_DOESNT_EXIST, cUtilLDAP.Login(Dominio, ADPath, Usuario, Clave, OtraCarpeta, ref Mensaje));
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login(Dominio, ADPath, Inactivo, ClaveInactivo, ADUsersPath, ref Mensaje));
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login(Dominio, ADPath, Usuario, "mala", ADUsersPath, ref Mensaje));
        // A wrong password is reported through a message with the Exception1: prefix.
        Assert.StartsWith("Exception1:", Mensaje);
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login(Dominio, ADPath, Usuario, "", ADUsersPath, ref Mensaje));
        Assert.Equal("La password es obligatoria", Mensaje);
    }

    [Fact]
    public void Login2_BindsAndFindsUser()
    {
        Assert.Equal(eLoginResult.LOGIN_OK, cUtilLDAP.Login2_(Dominio, ADPath, Usuario, Clave, ADUsersPath, "none", ref Mensaje, ref Traza));
        Assert.EndsWith(" result=OK", Traza);
        Assert.Equal(eLoginResult.LOGIN_USER_DOESNT_EXIST, cUtilLDAP.Login2_(Dominio, ADPath, Usuario, Clave, OtraCarpeta, "none", ref Mensaje, ref Traza));
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login2_(Dominio, ADPath, Inactivo, ClaveInactivo, ADUsersPath, "none", ref Mensaje, ref Traza));
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login2_(Dominio, ADPath, Usuario, "", ADUsersPath, "none", ref Mensaje, ref Traza));
        Assert.Equal("La password es obligatoria", Mensaje);
        // Here the unreachable server goes inside the LDAP path rather than as a bare host.
        Assert.Equal(eLoginResult.LOGIN_TIMEOUT, cUtilLDAP.Login2_(Dominio, "LDAP://" + Caido, Usuario, Clave, ADUsersPath, "none", ref Mensaje, ref Traza));
    }

    [Fact]
    public void Login3_BindsWithCredentials()
    {
        Assert.Equal(eLoginResult.LOGIN_OK, cUtilLDAP.Login3_(Dominio, ADPath, Usuario, Clave, "none", ref Mensaje, ref Traza));
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login3_(Dominio, ADPath, Usuario, "", "none", ref Mensaje, ref Traza));
        Assert.Equal("La password es obligatoria", Mensaje);
        // With an empty domain and a user@domain name, a wrong password still gives
        // LOGIN_EXCEPTION.
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login3_("", ADPath, Usuario + "@example.test", "mala", "none", ref Mensaje, ref Traza));
        Assert.Equal(eLoginResult.LOGIN_TIMEOUT, cUtilLDAP.Login3_(Dominio, "LDAP://" + Caido, Usuario, Clave, "none", ref Mensaje, ref Traza));
    }

    [Fact]
    public void Login4IRIS_BindsOverLdaps()
    {
        // Login4IRIS_ takes host:port, here the LDAPS port 636, and an AuthType name instead of an
        // LDAP path.
        Assert.Equal(eLoginResult.LOGIN_OK, cUtilLDAP.Login4IRIS_(Dominio, Servidor + ":636", Usuario, Clave, "basic", ref Mensaje, ref Traza));
        Assert.EndsWith(" Bind=OK", Traza);
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login4IRIS_(Dominio, Servidor + ":636", Usuario, "mala", "basic", ref Mensaje, ref Traza));
        // Domain, user and password are each required, and each has its own message when missing
        // or null.
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login4IRIS_("", Servidor + ":636", Usuario, Clave, "basic", ref Mensaje, ref Traza));
        Assert.Equal("El dominio es obligatorio", Mensaje);
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login4IRIS_(Dominio, Servidor + ":636", "", Clave, "basic", ref Mensaje, ref Traza));
        Assert.Equal("La usuario es obligatorio", Mensaje);
        Assert.Equal(eLoginResult.LOGIN_EXCEPTION, cUtilLDAP.Login4IRIS_(Dominio, Servidor + ":636", Usuario, null, "basic", ref Mensaje, ref Traza));
        Assert.Equal("La password es obligatoria", Mensaje);
    }
}

/*
 * Wraps Active Directory access through System.DirectoryServices. cLDAPHandler holds connection
 * settings, filled either from a pipe-separated string or from separate arguments. It builds a
 * DirectoryEntry through cUtilLDAP.GetDirectoryEntry2, either eagerly in LoadDI or lazily in its
 * two search methods, and returns user search hits as cResultItem objects keyed by an account
 * attribute, or as one binary attribute value. cUtilLDAP is a static toolbox that maps
 * configuration strings to authentication enums, escapes filter values and checks credentials in
 * five ways: a PrincipalContext validation, a bind-and-fetch with userAccountControl checks, a
 * bind plus search, a bare bind, and an LdapConnection bind over SSL. Each login method reports
 * its outcome as an eLoginResult and puts detail into its ref Mensaje and Traza strings where it
 * has them.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;

namespace _UtilLDAP
{


    /// <summary>
    /// Enum Status del Usuario
    /// </summary>
    enum eUserStatus
    {
        /// <summary>
        /// Bit mask ANDed with a userAccountControl value; when the AND gives back the mask itself,
        /// the bit is set and the account is treated as disabled.
        /// </summary>
        Disable = 0x0002,
        /// <summary>
        /// Same mask test as Disable, used by Login to report a locked account.
        /// </summary>
        Lockout = 0x0010,
        /// <summary>
        /// Same mask test, used by Login to report an expired password.
        /// </summary>
        PasswordExpired = 0x800000
    }


    /// <summary>
    /// LOGIN_OK is 0 and the other codes number upward from it in declaration order, so reordering
    /// members would change their integer values.
    /// </summary>
    public enum eLoginResult
    {
        LOGIN_OK = 0,
        LOGIN_USER_DOESNT_EXIST,
        LOGIN_USER_ACCOUNT_INACTIVE,
        LOGIN_USER_ACCOUNT_LOCKED,
        LOGIN_USER_PASSWORD_EXPIRED,
        LOGIN_USER_MUST_CHANGE_PASSWORD,
        LOGIN_EXCEPTION,
        LOGIN_TIMEOUT
    };

    /// <summary>
    /// Numbered from 0 in declaration order, like eLoginResult.
    /// </summary>
    public enum eChangePasswordResult
    {
        CHANGEPASSWORD_OK = 0,
        CHANGEPASSWORD_PASSWORD_INVALID,
        CHANGEPASSWORD_USER_DOESNT_EXIST
    };


    /// <summary>
    /// Clase Gestion del LDAP
    /// </summary>
    [Serializable]
    public class cLDAPHandler
    {


        #region Attributes

        /// <summary>
        /// When not empty, prefixed to UserName as Domain\UserName for the DirectoryEntry bind;
        /// when empty, the bare user name is used.
        /// </summary>
        public string Domain;
        /// <summary>
        /// Base directory path; GetDirectoryEntry2 appends ADUsersPath to it after a slash when
        /// ADUsersPath is not blank.
        /// </summary>
        public string ADPath;
        public string UserName;
        /// <summary>
        /// Bind password; the Traza strings built by the search methods show it as *** instead of
        /// its value.
        /// </summary>
        public string Password;
        public string ADUsersPath;     //Carpeta Dentro del Active Directory donde se guardan los Usuarios
        /// <summary>
        /// Mode name matched by cUtilLDAP.Authenticationtype after trimming and lower-casing; null
        /// or empty leaves the DirectoryEntry default in place.
        /// </summary>
        public string TipoAuth;
        /// <summary>
        /// Excluded from serialization, so a deserialized handler starts with a null entry and
        /// BuscarEnLDap or BuscarClavePublicaEnLDap rebuild it from the settings above on first
        /// use.
        /// </summary>
        [NonSerialized]
        public DirectoryEntry MyDirectoryEntry;

        /// <summary>
        /// Splits on '|' and assigns positions in the order Domain, ADPath, ADUsersPath, TipoAuth,
        /// UserName, Password, which differs from LoadDI's argument order. Trailing positions that
        /// are missing leave those fields unchanged, so "a|b|c" sets only the first three. Null or
        /// blank input returns false without touching any field. Unlike LoadDI, this method does
        /// not build MyDirectoryEntry.
        /// </summary>
        public bool LoadParametros(string Parametros, ref string Mensaje)
        {
            try
            {
                if (Parametros == null) return false;
                if (Parametros.Trim() == string.Empty) return false;
                // Positions beyond the sixth are ignored; an empty segment, as in "a||c", sets
                // ADPath to an empty string rather than skipping it.
                string[] arrParams = Parametros.Split("|".ToCharArray());
                if (arrParams.Length >= 1) Domain = arrParams[0];
                if (arrParams.Length >= 2) ADPath = arrParams[1];
                if (arrParams.Length >= 3) ADUsersPath = arrParams[2];
                if (arrParams.Length >= 4) TipoAuth = arrParams[3];
                if (arrParams.Length >= 5) UserName = arrParams[4];
                if (arrParams.Length >= 6) Password = arrParams[5];

                return true;
            }
            catch (Exception e)
            {
                Mensaje = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets all six settings and builds MyDirectoryEntry right away. The entry is only
        /// constructed here, so a true result does not yet mean a bind worked; the bind happens
        /// when NativeObject or a search first reaches the server.
        /// </summary>
        public bool LoadDI(string aDomain, string aADPath, string aUserName, string aPassword, string aADUsersPath, string aTipoAuth)
        {
            Domain = aDomain;
            ADPath = aADPath;
            UserName = aUserName;
            Password = aPassword;
            ADUsersPath = aADUsersPath;
            TipoAuth = aTipoAuth;
            MyDirectoryEntry = cUtilLDAP.GetDirectoryEntry2(Domain, ADPath, UserName, Password, ADUsersPath, TipoAuth);

            if (MyDirectoryEntry == null) return false;
            return true;
        }

        /// <summary>
        /// Template for SearchXLDAPFormat: the placeholder token is replaced by the condition text,
        /// so the condition "(sn=x)" yields the filter "(&amp;(objectClass=user)(sn=x))".
        /// </summary>
        public string RootFilter = "(&(objectClass=user)[*SUSTITUIRXCONDICION*])";

        /// <summary>
        /// Uses MyDirectoryEntry as it stands, so LoadDI must have run first; unlike the Buscar
        /// methods, this one does not rebuild the entry. The returned collection is IDisposable and
        /// is left to the caller, whereas the other search methods dispose theirs in finally.
        /// </summary>
        public SearchResultCollection SearchXLDAPFormat(string Condicion)
        {

            DirectorySearcher search = new DirectorySearcher(MyDirectoryEntry);
            search.Filter = RootFilter.Replace("[*SUSTITUIRXCONDICION*]", Condicion);
            return search.FindAll();
        }
        /// <summary>
        /// Turns each key/value pair into "(key=value)" and concatenates the results with no
        /// separator, ready to drop into RootFilter's AND. For example, {sn: "Lo(pez)"} gives
        /// "(sn=Lopez)". Keys and values must be strings, or the casts throw. Hashtable key order
        /// is not defined, so the order of conditions can vary between calls.
        /// </summary>
        public string BuildConditions(Hashtable propertys)
        {
            // A null table, an empty table or one with only blank values all give an empty string,
            // which leaves RootFilter as just the objectClass test.
            if (propertys == null) return string.Empty;
            if (propertys.Count <= 0) return string.Empty;
            string Strcondition = string.Empty;
            foreach (string aProperty in propertys.Keys)
            {
                string aCondition = (string)propertys[aProperty];
                if (aCondition == null) aCondition = string.Empty;
                if (aCondition.Trim() == string.Empty) continue;
                //Importante quitar los parentesis que los hayan
                Strcondition +=
                    "(" + aProperty + "=" + aCondition.Replace("(", "").Replace(")", "") + ")";
            }
            return Strcondition;
        }
        public string NBAcountProperty = "sAMAccountName";

        /// <summary>
        /// Runs a caller-supplied full filter. It returns a Hashtable that maps each hit's key
        /// attribute value to a cResultItem, whose Propiedades hold each requested property as
        /// text. If the entry cannot be created or the search gives null, the result is an empty
        /// table. Any exception gives null, with the message in Mensaje. Traza records each step
        /// with '^' separators.
        /// </summary>
        public Hashtable BuscarEnLDap(string CadenaDeBusqueda, string[] propertys2Read, string samAccountName, ref string Mensaje, ref string Traza)
        {
            Mensaje = "";
            Traza = "";
            // A null or empty key attribute name falls back to "samAccountName"; this attribute's
            // first value becomes each result's id.
            if (samAccountName == "" || samAccountName == null) samAccountName = "samAccountName";
            // Rebuilds the entry from the stored settings when it is missing, for example after
            // deserialization or when LoadParametros was used instead of LoadDI.
            if (MyDirectoryEntry == null)
            {
                Traza += "^MyDirectoryEntry = cUtilLDAP.GetDirectoryEntry2(Domain=" + Domain + ",ADPath=" + ADPath + ",UserName=" + UserName + ",Password=***" + " ,ADUsersPath=" + ADUsersPath + ",TipoAuth=" + TipoAuth + ");";
                MyDirectoryEntry = cUtilLDAP.GetDirectoryEntry2(Domain, ADPath, UserName, Password, ADUsersPath, TipoAuth);
            }
            if (MyDirectoryEntry == null)
            {
                Traza += "^this.MyDirectoryEntry == null";
                Mensaje = "Error al crear el DirectoryEntry =null";
                return new Hashtable();
            }
            SearchResultCollection result = null;

            try
            {
                Traza += "^Object Obj = this.MyDirectoryEntry.NativeObject;";
                // Reading NativeObject forces the bind, so bad credentials or an unreachable
                // server throw here and reach the catch before any search runs.
                _ = MyDirectoryEntry.NativeObject;
                Traza += "^search = new DirectorySearcher(this.MyDirectoryEntry);";
                DirectorySearcher search = new DirectorySearcher(MyDirectoryEntry);
                Traza += "^search.Filter = " + CadenaDeBusqueda;
                search.Filter = CadenaDeBusqueda;
                Traza += "^result = search.FindAll();";
                result = search.FindAll();

                if (result == null)
                {
                    Mensaje = "El usuario no existe";
                    Traza += "^" + Mensaje;
                    return new Hashtable();
                }


                // A search with zero hits skips the loop and returns an empty table, not null.
                Traza += "^Resultados=" + result.Count.ToString();

                Hashtable TodosLosResultados = new Hashtable();

                foreach (SearchResult aResult in result)
                {
                    if (aResult == null) continue;
                    cResultItem r = new cResultItem();
                    using DirectoryEntry dev = aResult.GetDirectoryEntry();


                    // Every hit must carry the key attribute: if it is absent, indexing [0] throws
                    // and the whole call returns null.
                    r.id = dev.Properties[samAccountName][0].ToString();
                    // When two hits have the same id, the first is kept and later ones are
                    // skipped, which also keeps the Add below from throwing on a duplicate key.
                    if (TodosLosResultados.Contains(r.id)) continue;
                    r.Propiedades = new Hashtable();
                    // propertys2Read must not be null. An attribute missing from the entry is
                    // stored as an empty string, and a name repeated in the array is stored once.
                    for (int i = 0; i < propertys2Read.Length; i++)
                    {
                        string property = propertys2Read[i];
                        string Value = string.Empty;
                        // Multi-valued attributes arrive as object[] and are joined with ';', so
                        // the two values "A" and "B" become "A;B"; a single value is converted
                        // with ToString.
                        if (dev.Properties.Contains(property)) Value = dev.Properties[property].Value is object[] valores ? string.Join(";", valores) : dev.Properties[property].Value.ToString();
                        if (!r.Propiedades.Contains(property)) r.Propiedades.Add(property, Value);
                    }
                    TodosLosResultados.Add(r.id, r);
                }

                return TodosLosResultados;
            }
            catch (Exception e)
            {
                Mensaje = e.Message;
                return null;
            }
            finally
            {
                // Disposing in finally releases the search results on every path, including the
                // early return for a null result inside the try.
                if (result != null) result.Dispose();
            }
        }

        /// <summary>
        /// Same entry setup, bind check and search as BuscarEnLDap, but it returns the first value
        /// of the attribute named by publicBinary, taken from the first hit that has that
        /// attribute. A byte[] value is returned as it is; any other value becomes the UTF-8 bytes
        /// of its text. Null covers a missing entry, no hit carrying the attribute, or an
        /// exception, whose message goes to Mensaje.
        /// </summary>
        public byte[] BuscarClavePublicaEnLDap(string CadenaDeBusqueda, string publicBinary, string samAccountName, ref string Mensaje, ref string Traza)
        {
            Mensaje = "";
            Traza = "";
            if (samAccountName == "" || samAccountName == null) samAccountName = "samAccountName";
            if (MyDirectoryEntry == null)
            {
                Traza += "^MyDirectoryEntry = cUtilLDAP.GetDirectoryEntry2(Domain=" + Domain + ",ADPath=" + ADPath + ",UserName=" + UserName + ",Password=***" + " ,ADUsersPath=" + ADUsersPath + ",TipoAuth=" + TipoAuth + ");";
                MyDirectoryEntry = cUtilLDAP.GetDirectoryEntry2(Domain, ADPath, UserName, Password, ADUsersPath, TipoAuth);
            }
            if (MyDirectoryEntry == null)
            {
                Traza += "^this.MyDirectoryEntry == null";
                Mensaje = "Error al crear el DirectoryEntry =null";
                return null;
            }
            SearchResultCollection result = null;

            try
            {
                Traza += "^Object Obj = this.MyDirectoryEntry.NativeObject;";
                _ = MyDirectoryEntry.NativeObject;
                Traza += "^search = new DirectorySearcher(this.MyDirectoryEntry);";
                DirectorySearcher search = new DirectorySearcher(MyDirectoryEntry);
                Traza += "^search.Filter = " + CadenaDeBusqueda;
                search.Filter = CadenaDeBusqueda;
                Traza += "^result = search.FindAll();";
                result = search.FindAll();

                if (result == null)
                {
                    Mensaje = "El usuario no existe";
                    Traza += "^" + Mensaje;
                    return null;
                }


                Traza += "^Resultados=" + result.Count.ToString();

                foreach (SearchResult aResult in result)
                {
                    if (aResult == null) continue;
                    using DirectoryEntry dev = aResult.GetDirectoryEntry();
                    // For an absent attribute this is an empty collection; the Contains test below
                    // decides whether it is used, so pvc[0] is read only for an attribute the
                    // entry holds.
                    PropertyValueCollection pvc = dev.Properties[publicBinary];
                    if (dev.Properties.Contains(publicBinary))
                    {
                        SerializeObject(pvc.Value);
                        // Returns on the first match, so later values and later hits are never
                        // looked at; the using declaration still disposes dev on this return.
                        return pvc[0] as byte[] ?? System.Text.Encoding.UTF8.GetBytes(pvc[0].ToString());
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Mensaje = e.Message;
                return null;
            }
            finally
            {
                if (result != null) result.Dispose();
            }
        }

        /// <summary>
        /// Encodes an object as Base64 text of its BinaryFormatter bytes, or returns null for types
        /// not marked serializable. o must not be null, because GetType is called on it.
        /// </summary>
        public static string SerializeObject(object o)
        {
            if (!o.GetType().IsSerializable) return null;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bf.Serialize(ms, o);
                return System.Convert.ToBase64String(ms.ToArray());
            }
        }

        #endregion

    }

    /// <summary>
    /// One search hit: id holds the key attribute value, and Propiedades maps each requested
    /// property name to its string value.
    /// </summary>
    [Serializable]
    public class cResultItem
    {
        public string id = string.Empty;
        public Hashtable Propiedades = new Hashtable();
    }

    /// <summary>
    /// Static helpers with only constant fields; cLDAPHandler uses GetDirectoryEntry2 from here,
    /// and the login methods are called directly.
    /// </summary>
    public class cUtilLDAP
    {

        #region Metodos
        // Define authentication modes.
        private const string AuthMode_none = "none";
        /// <summary>
        /// Lower-case names compared with the trimmed, lower-cased TipoAuth in Authenticationtype.
        /// </summary>
        private const string AuthMode_Secure = "secure";
        private const string AuthMode_Encryption = "encryption";
        private const string AuthMode_SecureSocketsLayer = "securesocketslayer";
        private const string AuthMode_ReadonlyServer = "readonlyserver";
        private const string AuthMode_Anonymous = "anonymous";
        private const string AuthMode_FastBind = "fastbind";
        private const string AuthMode_Signing = "signing";
        private const string AuthMode_Sealing = "sealing";
        private const string AuthMode_Delegation = "delegation";
        private const string AuthMode_ServerBind = "serverbind";
        // AuthenticationTypes.
        private const string AuthType_Anonymous = "anonymous";
        /// <summary>
        /// Lower-case names compared in AuthType, the mapping for
        /// System.DirectoryServices.Protocols.
        /// </summary>
        private const string AuthType_Basic = "basic";
        private const string AuthType_Negotiate = "negotiate";
        private const string AuthType_Ntlm = "ntlm";
        private const string AuthType_Digest = "digest";
        private const string AuthType_Sicily = "sicily";
        private const string AuthType_Dpa = "dpa";
        private const string AuthType_Msn = "msn";
        private const string AuthType_External = "external";
        private const string AuthType_Kerberos = "kerberos";
        //Codigo del Timeout de Conexion a LDAP
        private const int Code_timeout = -2147016646;

        /// <summary>
        /// Maps one mode name to AuthenticationTypes, ignoring case and surrounding spaces; null
        /// and unknown names fall back to Secure. Each name gives a single flag, so a combination
        /// such as Secure plus Sealing cannot be requested through this string. ToLower uses the
        /// current culture.
        /// </summary>
        public static System.DirectoryServices.AuthenticationTypes Authenticationtype(string strValue)
        {
            if (strValue == null)
                return AuthenticationTypes.Secure;

            strValue = strValue.Trim().ToLower();

            if (strValue == AuthMode_none)
                return AuthenticationTypes.None;
            if (strValue == AuthMode_Secure)
                return AuthenticationTypes.Secure;
            if (strValue == AuthMode_Encryption)
                return AuthenticationTypes.Encryption;
            // Both this name and "encryption" give the same value, since SecureSocketsLayer and
            // Encryption share one value in AuthenticationTypes.
            if (strValue == AuthMode_SecureSocketsLayer)
                return AuthenticationTypes.Encryption;
            if (strValue == AuthMode_ReadonlyServer)
                return AuthenticationTypes.ReadonlyServer;
            if (strValue == AuthMode_Anonymous)
                return AuthenticationTypes.Anonymous;
            if (strValue == AuthMode_FastBind)
                return AuthenticationTypes.FastBind;
            if (strValue == AuthMode_Signing)
                return AuthenticationTypes.Signing;
            if (strValue == AuthMode_Sealing)
                return AuthenticationTypes.Sealing;
            if (strValue == AuthMode_Delegation)
                return AuthenticationTypes.Delegation;
            if (strValue == AuthMode_ServerBind)
                return AuthenticationTypes.ServerBind;

            return AuthenticationTypes.Secure; // Default case.
        }



        /// <summary>
        /// Same lookup pattern for the Protocols AuthType used by Login4IRIS_; null and unknown
        /// names fall back to Negotiate.
        /// </summary>
        public static System.DirectoryServices.Protocols.AuthType AuthType(string strValue)
        {
            if (strValue == null)
                return System.DirectoryServices.Protocols.AuthType.Negotiate;

            strValue = strValue.Trim().ToLower();

            if (strValue == AuthType_Anonymous)
                return System.DirectoryServices.Protocols.AuthType.Anonymous;
            if (strValue == AuthType_Basic)
                return System.DirectoryServices.Protocols.AuthType.Basic;
            if (strValue == AuthType_Negotiate)
                return System.DirectoryServices.Protocols.AuthType.Negotiate;
            if (strValue == AuthType_Ntlm)
                return System.DirectoryServices.Protocols.AuthType.Ntlm;
            if (strValue == AuthType_Digest)
                return System.DirectoryServices.Protocols.AuthType.Digest;
            if (strValue == AuthType_Sicily)
                return System.DirectoryServices.Protocols.AuthType.Sicily;
            if (strValue == AuthType_Dpa)
                return System.DirectoryServices.Protocols.AuthType.Dpa;
            if (strValue == AuthType_Msn)
                return System.DirectoryServices.Protocols.AuthType.Msn;
            if (strValue == AuthType_External)
                return System.DirectoryServices.Protocols.AuthType.External;
            if (strValue == AuthType_Kerberos)
                return System.DirectoryServices.Protocols.AuthType.Kerberos;

            return System.DirectoryServices.Protocols.AuthType.Negotiate; // Default case.
        }

        // Escapa los caracteres especiales de un valor para un filtro LDAP
        private static string EscapeFiltro(string valor)
        {
            // Replaces the five characters that carry meaning in an LDAP filter value with a
            // backslash and two hex digits, so "a*(b)" becomes "a\2a\28b\29"; null passes through
            // unchanged.
            if (valor == null) return valor;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in valor)
            {
                switch (c)
                {
                    // Backslash is escaped too, because an unescaped one in the input would be
                    // read as the start of an escape sequence.
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        #region GetDirectoryEntry_

        /// <summary>
        /// Binds as Domain\UserName under the combined path and searches for that same user,
        /// returning the user's own entry, or null when no match exists. Bad credentials show up as
        /// an exception from FindOne, not as null. The bind entry is disposed on return; the entry
        /// from GetDirectoryEntry is separate, and Login closes it.
        /// </summary>
        internal static DirectoryEntry GetDirectoryEntry1(string ADDomain, string ADPath, string UserName, string Password, string ADUsersPath)
        {


            if (ADUsersPath == null) ADUsersPath = "";
            // Unlike GetDirectoryEntry2, this appends the users path without trimming it.
            if (ADUsersPath.Trim() != "") ADUsersPath = "/" + ADUsersPath;
            using DirectoryEntry oDE = new DirectoryEntry(ADPath + ADUsersPath, ADDomain + "\\" + UserName, Password);
            DirectorySearcher search = new DirectorySearcher(oDE);
            search.Filter = "(&(objectClass=user)(sAMAccountName=" + EscapeFiltro(UserName) + "))";
            SearchResult result = search.FindOne();
            if (result != null)
            {
                return result.GetDirectoryEntry();
            }
            else return null;
        }
        internal static DirectoryEntry GetDirectoryEntry2(string ADDomain, string ADPath, string UserName, string Password, string ADUsersPath, string TipoAuth)
        {
            if (ADUsersPath == null) ADUsersPath = "";
            if (ADUsersPath.Trim() != "") ADPath = ADPath + "/" + ADUsersPath.Trim();

            DirectoryEntry oDE = new DirectoryEntry(ADPath);
            if (ADDomain == null) ADDomain = "";
            if (UserName == null) UserName = "";
            if (ADDomain.Trim() != "" || UserName.Trim() != "")
            {
                string username = "";
                if (ADDomain == null || ADDomain == "") username = UserName;
                else username = ADDomain + "\\" + UserName;
                oDE.Username = username;
                oDE.Password = Password;
            }
            // A null or empty TipoAuth keeps the DirectoryEntry default, rather than
            // Authenticationtype's Secure fallback.
            if (TipoAuth != null && TipoAuth != "") oDE.AuthenticationType = Authenticationtype(TipoAuth);
           
            return oDE;
        }
        /// <summary>
        /// Same path building as GetDirectoryEntry2, but never sets a user name or password.
        /// </summary>
        internal static DirectoryEntry GetDirectoryEntry3(string ADPath, string ADUsersPath, string TipoAuth)
        {
            if (ADUsersPath == null) ADUsersPath = "";
            if (ADUsersPath.Trim() != "") ADPath = ADPath + "/" + ADUsersPath.Trim();
            DirectoryEntry oDE = new DirectoryEntry(ADPath);
            if (TipoAuth != null && TipoAuth != "") oDE.AuthenticationType = Authenticationtype(TipoAuth);
            return oDE;
        }
        #endregion

        /// <summary>
        /// Writes one value into the entry's property cache; a null or empty value is ignored, so
        /// this method cannot clear an attribute. Nothing reaches the directory until the caller
        /// commits the entry.
        /// </summary>
        internal static void SetProperty(DirectoryEntry oDE, string PropertyName, string PropertyValue)
        {
            if (PropertyValue != string.Empty && PropertyValue != null)
            {
                if (oDE.Properties.Contains(PropertyName))
                    oDE.Properties[PropertyName].Value = PropertyValue;
                else
                    oDE.Properties[PropertyName].Add(PropertyValue);
            }
        }

        /// <summary>
        /// Returns the property's Value as text, or an empty string when the entry lacks the
        /// property.
        /// </summary>
        internal static string GetProperty(DirectoryEntry oDE, string PropertyName)
        {
            if (oDE.Properties.Contains(PropertyName))
                return oDE.Properties[PropertyName].Value.ToString();
            else
                return string.Empty;
        }



        /// <summary>
        /// Comprueba si la cuenta esta activa
        /// </summary>
        /// <param name="userAccountControl">Propiedad userAccountControl de la cuenta</param>
        /// <returns>Devuelve true si la cuenta esta activa</returns>
        internal static bool IsAccountActive(int userAccountControl)
        {
            // For example, 514 (512 | 2) has the bit set and gives false, while 512 gives true.
            bool bRet;
            //Bit dos si esta on la cuenta esta desactivada  

            if (((int)eUserStatus.Disable == (userAccountControl & ((int)eUserStatus.Disable))))
                bRet = false;
            else
                bRet = true;

            return bRet;
        }
        /// <summary>
        /// Validates the credentials through a PrincipalContext for Domain, so no directory path is
        /// involved. A missing password and wrong credentials both return LOGIN_EXCEPTION, with
        /// different messages. Traza is only appended to, and only on the exception path.
        /// </summary>
        public static eLoginResult Login0_(string Domain, string UserName, string Password, ref string Mensaje, ref string Traza)
        {
            try
            {
                if (Password == null || Password == "")
                {
                    Mensaje = "La password es obligatoria";
                    return eLoginResult.LOGIN_EXCEPTION;
                }
                // Separate blank check, so a password of only spaces is rejected the same way as
                // an empty one.
                if (Password.Trim() == "")
                {
                    Mensaje = "La password es obligatoria";
                    return eLoginResult.LOGIN_EXCEPTION;
                }

                // establish domain context 
                using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain, Domain))
                {
                    // validate the credentials
                    bool isValid = ctx.ValidateCredentials(UserName, Password);
                    if (isValid == false)
                    {
                        Mensaje = "El usuario y contraseña no son válidos.";
                        return eLoginResult.LOGIN_EXCEPTION;
                    }
                    else return eLoginResult.LOGIN_OK;
                }
            }
            catch (Exception e)
            {
                Mensaje = " Exception:" + e.Message;
                Traza += Mensaje;

                // Exact type comparison: only a PrincipalServerDownException whose runtime type is
                // exactly that class maps to LOGIN_TIMEOUT; a subclass would fall through to
                // LOGIN_EXCEPTION.
                if (e.GetType() == typeof(System.DirectoryServices.AccountManagement.PrincipalServerDownException))
                    return eLoginResult.LOGIN_TIMEOUT;


                return eLoginResult.LOGIN_EXCEPTION;
            }
        }
        /// <summary>
        /// Uses GetDirectoryEntry1 to bind as the user and fetch the user's own entry, then tests
        /// userAccountControl in the order disabled, locked, password expired; the first bit found
        /// set decides the result. No match gives LOGIN_USER_DOESNT_EXIST, and any exception, a
        /// failed bind included, gives LOGIN_EXCEPTION. The fetched entry is closed in finally.
        /// </summary>
        public static eLoginResult Login(string Domain, string ADPath, string UserName, string Password, string ADUsersPath, ref string Mensaje)
        {
            DirectoryEntry oDE = null;
            string trazaaux = "";
            try
            {
                if (Password == null || Password.Trim() == "")
                {
                    Mensaje = "La password es obligatoria";
                    return eLoginResult.LOGIN_EXCEPTION;
                }
                oDE = GetDirectoryEntry1(Domain, ADPath, UserName, Password, ADUsersPath);
                if (oDE != null)
                {
                    // trazaaux collects short step markers that become Mensaje on the non-OK
                    // paths.
                    trazaaux += "-GetUser";
                    // Example: 514 ANDed with 2 gives 2, which equals the mask, so the account is
                    // reported inactive before the other bits are checked.
                    if ((int)eUserStatus.Disable == ((int)oDE.Properties["userAccountControl"].Value &
                      ((int)eUserStatus.Disable)))
                    {
                        Mensaje = trazaaux;
                        return eLoginResult.LOGIN_USER_ACCOUNT_INACTIVE;
                    }

                    if ((int)eUserStatus.Lockout == ((int)oDE.Properties["userAccountControl"][0] &
                      ((int)eUserStatus.Lockout)))
                    {
                        Mensaje = trazaaux;
                        return eLoginResult.LOGIN_USER_ACCOUNT_LOCKED;
                    }

                    if ((int)eUserStatus.PasswordExpired == ((int)oDE.Properties["userAccountControl"][0] &
                      ((int)eUserStatus.PasswordExpired)))
                    {
                        Mensaje = trazaaux;
                        return eLoginResult.LOGIN_USER_PASSWORD_EXPIRED;
                    }

                    Mensaje = "";
                    return eLoginResult.LOGIN_OK;
                }
                else
                {
                    trazaaux += "-GetUser Null";
                    Mensaje = trazaaux;
                    return eLoginResult.LOGIN_USER_DOESNT_EXIST;
                }
            }
            catch (Exception e)
            {
                Mensaje = "Exception1:" + e.Message;
                return eLoginResult.LOGIN_EXCEPTION;
            }
            finally
            {
                if (oDE != null)
                    oDE.Close();
            }
        }

        /// <summary>
        /// Binds with the given credentials and mode, forces the bind through NativeObject, then
        /// searches for the user's sAMAccountName under the bound path, loading only cn. A found
        /// user gives LOGIN_OK, and no hit gives LOGIN_USER_DOESNT_EXIST. A COMException whose code
        /// equals Code_timeout gives LOGIN_TIMEOUT; any other failure gives LOGIN_EXCEPTION.
        /// </summary>
        public static eLoginResult Login2_(string Domain, string ADPath, string UserName, string Password, string ADUsersPath, string TipoAuth, ref string Mensaje, ref string Traza)
        {
            DirectoryEntry oDE = null;
            Traza = "";
            try
            {
                string username = "";
                if (Domain == null || Domain == "") username = UserName;
                else username = Domain + "\\" + UserName;
                Traza = "User= " + username;
                if (ADUsersPath == null) ADUsersPath = "";
                if (ADUsersPath.Trim() != "") ADPath = ADPath + "/" + ADUsersPath.Trim();
                Traza += " path=" + ADPath;
                if (Password == null || Password.Trim() == "")
                {
                    Mensaje = "La password es obligatoria";
                    return eLoginResult.LOGIN_EXCEPTION;
                }

                oDE = new DirectoryEntry(ADPath, username, Password, Authenticationtype(TipoAuth));
                // Forces the bind here, so credential or connection errors are raised before the
                // search and go to the catch.
                _ = oDE.NativeObject;
                Traza += " NativeObject=OK";
                DirectorySearcher search = new DirectorySearcher(oDE);
                search.Filter = "(SAMAccountName=" + EscapeFiltro(UserName) + ")";
                search.PropertiesToLoad.Add("cn");
                Traza += " search.Filter=" + search.Filter;
                SearchResult result = search.FindOne();
                if (result == null)
                {
                    Traza += " result=null";
                    Mensaje = Traza;
                    return eLoginResult.LOGIN_USER_DOESNT_EXIST;
                }

                Traza += " result=OK";

                return eLoginResult.LOGIN_OK;
            }
            catch (Exception e)
            {
                COMException comexception = e as COMException;
                // Exceptions that are not COMException get code 0, so only a COMException can be
                // classed as a timeout.
                int ErrorCode = comexception != null ? comexception.ErrorCode : 0;
                Mensaje = " Exception:" + e.Message;
                Traza += Mensaje;

                if (ErrorCode == Code_timeout)
                    return eLoginResult.LOGIN_TIMEOUT;


                return eLoginResult.LOGIN_EXCEPTION;
            }
            finally
            {
                if (oDE != null)
                    oDE.Close();
            }
        }








        /// <summary>
        /// Proves the credentials by binding alone: NativeObject is read and LOGIN_OK returned
        /// without any search, and no users path is appended. Bind failures go to the inner
        /// handler, where a Code_timeout COM error gives LOGIN_TIMEOUT; the outer catch handles
        /// errors raised before the bind.
        /// </summary>
        public static eLoginResult Login3_(string Domain, string ADPath, string UserName, string Password, string TipoAuth, ref string Mensaje, ref string Traza)
        {
            DirectoryEntry oDE = null;
            Traza = "";
            try
            {
                string username = "";
                if (Domain == null || Domain == "") username = UserName;

                else username = Domain + "\\" + UserName;
                if (Password == null || Password == "")
                {
                    Mensaje = "La password es obligatoria";
                    return eLoginResult.LOGIN_EXCEPTION;
                }
                if (Password.Trim() == "")
                {
                    Mensaje = "La password es obligatoria";
                    return eLoginResult.LOGIN_EXCEPTION;
                }

                Traza = "User= " + username + " path=" + ADPath;
                oDE = new DirectoryEntry(ADPath, username, Password, Authenticationtype(TipoAuth));
                try
                {
                    _ = oDE.NativeObject;
                    Traza += " NativeObject=OK";
                    return eLoginResult.LOGIN_OK;
                }
                catch (Exception e2)
                {
                    COMException comexception = e2 as COMException;
                    int ErrorCode = comexception != null ? comexception.ErrorCode : 0;
                    Mensaje = e2.Message;
                    Traza += Mensaje;
                    if (ErrorCode == Code_timeout)
                        return eLoginResult.LOGIN_TIMEOUT;


                }




                // Reached only after the inner catch has handled a bind error whose code is not
                // the timeout code.
                return eLoginResult.LOGIN_EXCEPTION;



            }
            catch (Exception e)
            {
                Mensaje = "Exception:" + e.Message;
                Traza += Mensaje;

                return eLoginResult.LOGIN_EXCEPTION;
            }
            finally
            {
                if (oDE != null)
                    oDE.Close();
            }
        }




        /// <summary>
        /// Binds through System.DirectoryServices.Protocols with SSL and LDAP version 3, passing
        /// user, password and domain as a NetworkCredential; here ADPath is the server identifier
        /// given to LdapConnection. Domain, user and password are all required. Every failure after
        /// validation returns LOGIN_EXCEPTION, leaving Mensaje untouched and putting the reason in
        /// Traza.
        /// </summary>
        public static eLoginResult Login4IRIS_(string Domain, string ADPath, string UserName, string Password, string TipoAuth, ref string Mensaje, ref string Traza)
        {
            System.DirectoryServices.Protocols.LdapConnection l = null;
            Traza = "";
            try
            {
                if (Domain == null || Domain == "")
                {
                    Mensaje = "El dominio es obligatorio";
                    return eLoginResult.LOGIN_EXCEPTION;
                }
                if (Password == null || Password == "")
                {
                    Mensaje = "La password es obligatoria";
                    return eLoginResult.LOGIN_EXCEPTION;
                }
                if (UserName == null || UserName == "")
                {
                    Mensaje = "La usuario es obligatorio";
                    return eLoginResult.LOGIN_EXCEPTION;
                }


                l = new System.DirectoryServices.Protocols.LdapConnection(ADPath);
                l.SessionOptions.SecureSocketLayer = true;
                l.SessionOptions.ProtocolVersion = 3;

                l.Credential = new System.Net.NetworkCredential(UserName, Password, Domain);


                Traza = "Dominio=" + Domain + " User= " + UserName + " path=" + ADPath;
                l.AuthType = AuthType(TipoAuth);
                Traza = "AuthType=" + l.AuthType.ToString();
                // Bind is the only network step; its errors go to the catches below, tried in the
                // order LdapException, DirectoryOperationException, then any other exception.
                l.Bind();
                Traza += " Bind=OK";
                return eLoginResult.LOGIN_OK;
            }
            catch (System.DirectoryServices.Protocols.LdapException ex)
            {

                Traza += "Servidor o contraseña incorrectos. Mensaje: " + ex.Message;
                return eLoginResult.LOGIN_EXCEPTION;



            }
            catch (System.DirectoryServices.Protocols.DirectoryOperationException ex)
            {
                Traza += "Usuario incorrecto. Mensaje: " + ex.Message;
                return eLoginResult.LOGIN_EXCEPTION;

            }
            catch (Exception ex)
            {
                Traza += "Mensaje: " + ex.Message;
                return eLoginResult.LOGIN_EXCEPTION;
            }
            finally
            {
                // Disposing in finally closes the connection on every path; after the early
                // validation returns, l is still null and nothing is disposed.
                if (l != null) l.Dispose();
            }


        }

        #endregion

    }


}

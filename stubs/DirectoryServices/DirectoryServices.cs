// Stand-in for System.DirectoryServices, whose package works on Windows only (elsewhere it throws
// PlatformNotSupportedException). It gives just the members src/_UtilLDAP.cs calls and does their work
// for real over LDAP through System.DirectoryServices.Protocols, with simple binds.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices
{
    /// <summary>
    /// Lacks the SecureSocketsLayer name, which the library defines with the same value 2 as
    /// Encryption; the other members keep the library's values.
    /// </summary>
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1,
        Encryption = 2,
        ReadonlyServer = 4,
        Anonymous = 16,
        FastBind = 32,
        Signing = 64,
        Sealing = 128,
        Delegation = 256,
        ServerBind = 512
    }

    internal static class cLdap
    {
        internal const int CredencialesInvalidas = 49;
        internal const int ServidorCaido = 81;

        // servidor: host[:port]; credencial null: bind anonimo
        internal static LdapConnection Conectar(string servidor, bool ssl, NetworkCredential credencial)
        {
            string[] partes = servidor.Split(':');
            int puerto = partes.Length > 1 ? int.Parse(partes[1]) : ssl ? 636 : 389;
            LdapConnection conexion = new LdapConnection(new LdapDirectoryIdentifier(partes[0], puerto));
            conexion.SessionOptions.ProtocolVersion = 3;
            conexion.SessionOptions.SecureSocketLayer = ssl;
            conexion.AuthType = credencial == null ? AuthType.Anonymous : AuthType.Basic;
            if (credencial != null) conexion.Credential = credencial;
            try
            {
                conexion.Bind();
            }
            catch
            {
                conexion.Dispose();
                throw;
            }
            return conexion;
        }
    }

    public class DirectoryEntry : IDisposable
    {
        private LdapConnection conexion;
        private PropertyCollection propiedades;

        public DirectoryEntry(string path) { Path = path; }
        public DirectoryEntry(string path, string username, string password) : this(path)
        {
            Username = username;
            Password = password;
        }
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
            : this(path, username, password)
        {
            AuthenticationType = authenticationType;
        }

        public string Path { get; }
        public string Username { get; set; }
        public string Password { get; set; }
        public AuthenticationTypes AuthenticationType { get; set; } = AuthenticationTypes.Secure;

        // Path: LDAP://host[:port][/DN]
        private string[] Partes => Path.Substring("LDAP://".Length).Split('/', 2);
        internal string Server => Partes[0];
        internal string DN => Partes.Length > 1 ? Partes[1] : "";

        // Hace el bind y lee el objeto: credenciales rechazadas u objeto inexistente lanzan, como en Windows
        public object NativeObject => Leer();

        public PropertyCollection Properties => propiedades ??= new PropertyCollection(Leer());

        public void Close()
        {
            conexion?.Dispose();
            conexion = null;
        }

        public void Dispose() => Close();

        internal LdapConnection Conexion()
        {
            try
            {
                // Only the Encryption flag is read, and it turns on SSL; Secure and the other
                // flags are ignored and a simple bind is made (anonymous with no user name),
                // whereas the library with Secure authenticates through Windows Negotiate.
                return conexion ??= cLdap.Conectar(Server, (AuthenticationType & AuthenticationTypes.Encryption) != 0,
                    string.IsNullOrEmpty(Username) ? null : new NetworkCredential(Username, Password));
            }
            catch (LdapException e) when (e.ErrorCode == cLdap.ServidorCaido)
            {
                // lo que lanza ADSI, y lo que busca Code_timeout
                throw new COMException("The server is not operational.", unchecked((int)0x8007203A));
            }
        }

        private SearchResultEntry Leer()
        {
            SearchRequest pedido = new SearchRequest(DN, "(objectClass=*)", SearchScope.Base);
            return ((SearchResponse)Conexion().SendRequest(pedido)).Entries[0];
        }
    }

    public class PropertyCollection
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly Dictionary<string, PropertyValueCollection> valores =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(SearchResultEntry entrada)
        {
            foreach (DirectoryAttribute atributo in entrada.Attributes.Values)
                foreach (byte[] valor in atributo.GetValues(typeof(byte[])))
                    this[atributo.Name].Add(Valor(valor));
        }

        public bool Contains(string propertyName) => valores.TryGetValue(propertyName, out PropertyValueCollection v) && v.Count > 0;

        public PropertyValueCollection this[string propertyName] =>
            valores.TryGetValue(propertyName, out PropertyValueCollection v) ? v : valores[propertyName] = new PropertyValueCollection();

        // Como ADSI: Int32 si el texto es un entero de 32 bits, string si es texto, byte[] si no
        private static object Valor(byte[] bytes)
        {
            string texto;
            try { texto = Utf8.GetString(bytes); }
            catch (ArgumentException) { return bytes; }
            if (texto.Any(c => char.IsControl(c) && !char.IsWhiteSpace(c))) return bytes;
            // The type is guessed from the bytes, where ADSI uses the attribute's schema syntax,
            // so a text attribute holding only digits comes back here as Int32.
            return int.TryParse(texto, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n) ? n : texto;
        }
    }

    public class PropertyValueCollection : Collection<object>
    {
        public object Value
        {
            get => Count == 0 ? null : Count == 1 ? this[0] : this.ToArray();
            set
            {
                Clear();
                Add(value);
            }
        }
    }

    public class DirectorySearcher
    {
        private readonly DirectoryEntry raiz;

        public DirectorySearcher(DirectoryEntry searchRoot) { raiz = searchRoot; }

        public string Filter { get; set; } = "(objectClass=*)";
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public SearchResultCollection FindAll()
        {
            SearchRequest pedido = new SearchRequest(raiz.DN, Filter, SearchScope.Subtree, PropertiesToLoad.Cast<string>().ToArray());
            SearchResponse respuesta = (SearchResponse)raiz.Conexion().SendRequest(pedido);
            // Each result keeps just its DN; the properties the search loaded are dropped, and
            // SearchResult has no Properties as it does in the library.
            return new SearchResultCollection(respuesta.Entries.Cast<SearchResultEntry>()
                .Select(e => new SearchResult(raiz, e.DistinguishedName)).ToList());
        }

        public SearchResult FindOne() => FindAll().FirstOrDefault();
    }

    public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
    {
        internal SearchResultCollection(IList<SearchResult> resultados) : base(resultados) { }

        // los resultados ya estan leidos: no queda nada que liberar
        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry raiz;
        private readonly string dn;

        internal SearchResult(DirectoryEntry raiz, string dn)
        {
            this.raiz = raiz;
            this.dn = dn;
        }

        public DirectoryEntry GetDirectoryEntry() =>
            new DirectoryEntry("LDAP://" + raiz.Server + "/" + dn, raiz.Username, raiz.Password, raiz.AuthenticationType);
    }
}

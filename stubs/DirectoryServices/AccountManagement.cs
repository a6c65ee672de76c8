// Stand-in for System.DirectoryServices.AccountManagement, whose package works on Windows only (elsewhere
// it throws PlatformNotSupportedException). It gives just the members src/_UtilLDAP.cs calls and checks
// credentials for real with a simple LDAP bind through System.DirectoryServices.Protocols.
using System.DirectoryServices.Protocols;
using System.Net;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PrincipalContext : IDisposable
    {
        private readonly string servidor;

        // name: el servidor del dominio, host[:port]
        public PrincipalContext(ContextType contextType, string name) { servidor = name; }

        public bool ValidateCredentials(string userName, string password)
        {
            try
            {
                using (cLdap.Conectar(servidor, false, new NetworkCredential(userName, password))) return true;
            }
            catch (LdapException e) when (e.ErrorCode == cLdap.CredencialesInvalidas)
            {
                return false;
            }
            catch (LdapException e) when (e.ErrorCode == cLdap.ServidorCaido)
            {
                throw new PrincipalServerDownException(e.Message, e);
            }
        }

        public void Dispose() { }
    }
}

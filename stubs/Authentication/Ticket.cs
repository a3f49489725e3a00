// Stands in for the security token service library (Obnevio.SecurityTokenService): a Ticket wraps
// a serialized SAML token so that it can be handed to a repository login. It verifies nothing; the
// repository stand-in accepts no ticket login.
namespace Obnevio.SecurityTokenService
{
    public sealed class Ticket
    {
        public Ticket(string tokenXml)
        {
            TokenXml = tokenXml;
        }

        public string TokenXml { get; }
    }
}

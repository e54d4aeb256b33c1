/*
 * Builds a connection from settings: file-based settings get a FileConnection, and any other
 * settings type gets null.
 */
namespace Brarovo.Front.Api.TelsaLin.Driver
{
    public abstract class ConnectionFactory
    {
        public static IConnection CreateConnection(IConnectionSettings settings)
        {
            if (settings is FileConnectionSettings)
            {
                return new FileConnection(settings);
            }

            return null;
        }
    }
}

/*
 * COM-visible contract for an object that exposes a readable and writable connection string,
 * implemented by ConnectionData and read by Table.
 */
using System.Runtime;
using System.Runtime.InteropServices;

namespace IDGenerator
{
    [Guid("42C27198-8D00-4C48-ABE1-13D8D090E8F3"), ComVisible(true)]
    public interface IConnectionData
    {
        string ConnectionString
        {
            set;
            get;
        }
    }
}

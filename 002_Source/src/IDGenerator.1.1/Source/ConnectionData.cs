/*
 * COM-visible holder for one connection string; Table reads it through its ConnectionData property
 * when it updates a schema.
 */
using System;
using System.Runtime.InteropServices;

namespace IDGenerator
{
    [Guid("3BA3FFC2-DA7A-4398-AFF4-635CF0944455"), ComVisible(true)]
    public class ConnectionData : IConnectionData
    {
        private string _ConnectionString;
        public string ConnectionString
        {
            set { _ConnectionString = value; }
            get { return _ConnectionString; }
        }
    }
}

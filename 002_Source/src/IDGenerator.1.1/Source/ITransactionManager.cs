/*
 * COM-visible contract for bracketing work: StartTransaction begins collecting property sets and
 * Commit writes them out.
 */
using System;
using System.Runtime.InteropServices;

namespace IDGenerator
{
    [Guid("8590B669-162E-4345-9FA5-44B818FDF49A"), ComVisible(true)]
    public interface ITransactionManager
    {
        void StartTransaction();
        void Commit();
    }
}

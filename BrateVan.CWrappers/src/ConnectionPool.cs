/*
 * Keeps one process-wide stack of open native connection handles so they can be reused. Callers
 * take a handle with GetConnection, hand it back with PutConnection, and close every pooled handle
 * with FreeAllConnections. Every access to the shared stack happens under its SyncRoot lock.
 * Because the stack is last-in first-out, the handle returned most recently is the next one given
 * out.
 */
using System;
using System.Collections;

namespace BrateVan.CWrappers
{   
    class ConnectionPool
    {
        /// <summary>
        /// Shared by every caller in the process. It holds boxed IntPtr values, so Pop needs a cast
        /// to turn them back into handles.
        /// </summary>
        private static Stack pool = new Stack();
        public static IntPtr GetConnection(MySqlAPI sqlApi){
            // IntPtr.Zero here means the pool was empty, and it is returned unchanged without a
            // ping.
            IntPtr con = GetConnectionPointer();
            if (con!=IntPtr.Zero) {
                // A nonzero ping result marks the handle as dead. It is closed and the method
                // recurses, so stale handles are drained one by one until a live handle or
                // IntPtr.Zero (empty pool) comes back.
                if (sqlApi.ping(con) != 0)
                {
                    sqlApi.close(con);
                    con = GetConnection(sqlApi);
                }
            }
            return con;
        }

        private static IntPtr GetConnectionPointer()
        {
            IntPtr returnValue = IntPtr.Zero;
            lock (pool.SyncRoot){

                if (pool.Count != 0){
                    returnValue = (IntPtr)pool.Pop();
                }

            }
            return returnValue;
        }

        public static void PutConnection(IntPtr connectionHandler)
        {
            lock (pool.SyncRoot)
            {

                    pool.Push(connectionHandler);

            }
        }
        public static void FreeAllConnections(MySqlAPI api)
        {
            lock (pool.SyncRoot)
            {
                foreach (IntPtr connection in pool)
                {
                    api.close(connection);
                }
                pool.Clear();
            }
        }

       
        public static int GetConnectionCount()
        {
            int count = 0;
            lock (pool.SyncRoot)
            {
                count = pool.Count;
            }
            return count;
        }
    }

}

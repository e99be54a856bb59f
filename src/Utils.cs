/*
 * Static helpers for logging and for key/value index storage. Log always writes to the console and
 * then calls an optional hook. Each index read or write creates a new FinderServiceX, and writes
 * are skipped when the key or value is empty.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace spfs
{
    public static class Utils
    {
        /// <summary>
        /// Optional hook that is called with every message passed to Log, after the console write.
        /// </summary>
        public static Action<string> LogAction;
        public static void Log( string message )
        {
            Console.WriteLine( message );
            // Exceptions thrown by the hook are caught and printed, so a failing hook never breaks
            // the caller.
            try
            {
                LogAction?.Invoke( message );
            }
            catch ( Exception e )
            {

                Console.WriteLine( e.Message );
            }
        }

        public static void Progress( double progress )
        {
        }
        public static async Task SaveIndexAsync( string key, Func<Task<string>> valueGetter )
        {
            // The getter is awaited before the key is checked, so it runs even when the key is
            // empty.
            string value = await valueGetter?.Invoke();
            if ( key.IsNotNullOrEmptyString() && value.IsNotNullOrEmptyString() )
            {
                await MoviesFinder.FinderServiceX.Create().SetValueAsync( key, value );
            }
        }

        public static async Task<MoviesFinder.KeyValue[]> GetIndexAsync( string key )
        {
            return await MoviesFinder.FinderServiceX.Create().GetValuesAsync(key);
        }
        public static async Task<bool> SaveIndexAsync( string key, string value )
        {
            if ( key.IsNotNullOrEmptyString() && value.IsNotNullOrEmptyString() )
            {
                // Messages over 310 characters are logged as their first 300. A 305-character
                // value is logged in full.
                Log( key + " - " + ( value.Length > 310 ? new string( value.Take( 300 ).ToArray() ) : value ) );
                return await MoviesFinder.FinderServiceX.Create().SetValueAsync( key, value );
            }
            return false;
        }
    }
}

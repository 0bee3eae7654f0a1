using System.Collections.Generic;
using System.Linq;

namespace SelnoTro.WalletBackend
{
    static class EnumerableExtensions
    {
        /// <summary>
        /// Splits a sequence into consecutive groups of at most size items.
        /// </summary>
        public static IEnumerable<T[]> Partition<T>(this IEnumerable<T> source, int size)
        {
            return source.Chunk(size);
        }
    }
}

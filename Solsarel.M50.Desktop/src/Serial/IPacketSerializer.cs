using System.Collections.Generic;

namespace Solsarel.M50.Desktop.Serial
{
    public interface IPacketSerializer<T>
    {

        /// <summary>
        /// Serializes data frame, including headers, footers, and escape characters if necessary.
        /// </summary>
        /// <param name="data">The data payload</param>
        /// <returns>Serialized binary data frame.</returns>
        public byte[] Serialize(T data);

        /// <summary>
        /// This returns a list, so one chunk of received bytes can yield zero, one or several
        /// packets.
        /// </summary>
        public List<T> AppendReceived(byte[] data);

    }
}

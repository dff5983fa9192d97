/*
 * Binary self-serialization, where FastRead must consume fields in exactly the order FastWrite
 * wrote them.
 */
using System.IO;

namespace CalroVex.CommonComponents.General.FastSerialization
{
    public interface IVeryFastSerializable
    {
        void FastWrite(BinaryWriter writer, object context);
        void FastRead(BinaryReader reader, object context, object owner);
    }
}

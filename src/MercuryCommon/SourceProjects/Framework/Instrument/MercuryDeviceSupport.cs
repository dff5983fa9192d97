/*
 * Instrument-side data: the known file kinds, the procedure type, test statuses, a file made of
 * its kind plus raw bytes, and a procedure whose signal ids go to and from a binary stream. The
 * writer emits an Int32 count and then each id as an Int32. The reader clears the list and reads
 * the same layout, so a round trip gives back the ids in order. Only SignalSection is serialized.
 */
using System.Collections.Generic;
using System.IO;
using CalroVex.InstrumentSupport;

namespace CalroVex.MercuryDeviceSupport
{
    public enum MercuryKnownFileType
    {
        CalibratorLastSelected,
        CalibratorDefaultCalibrationSet,
        CalibratorUserCalibrationSets
    }

    public enum MercuryProcedureType
    {
        Cal_Auto_Single
    }

    public enum MercuryTestStatus
    {
        Unprepared,
        Waiting,
        Paused
    }

    public interface IMercuryFile
    {
        MercuryKnownFileType FileType { get; }
        List<byte> Data { get; }
    }

    public class MercuryFile : IMercuryFile
    {
        public MercuryFile(MercuryKnownFileType fileType)
        {
            FileType = fileType;
        }

        public MercuryFile(IMercuryInstrument instrument, MercuryKnownFileType fileType) : this(fileType)
        {
        }

        public MercuryKnownFileType FileType { get; }
        /// <summary>
        /// Starts empty and is filled in place, by the cortex on a read or by the caller before a
        /// write.
        /// </summary>
        public List<byte> Data { get; } = new List<byte>();
    }

    public class MercuryProcedure
    {
        public List<int> SignalSection { get; } = new List<int>();
        public KeyValuePair<int, string>[] Signals { get; set; }
    }

    public static class MercuryInstrumentItemBinaryWriter
    {
        public static void WriteToBinary(MercuryProcedure item, BinaryWriter writer)
        {
            // Ids 1 and 2 are written as count 2 followed by 1 and 2, which is three 4-byte ints
            // or 12 bytes.
            writer.Write(item.SignalSection.Count);
            foreach (var signal in item.SignalSection)
            {
                writer.Write(signal);
            }
        }
    }

    public static class MercuryInstrumentItemBinaryReader
    {
        public static void ReadFromBinary(MercuryProcedure item, BinaryReader reader)
        {
            // Cleared first, so reading into a procedure that already has ids replaces them
            // instead of appending.
            item.SignalSection.Clear();
            // A stream that ends early makes ReadInt32 throw EndOfStreamException.
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                item.SignalSection.Add(reader.ReadInt32());
            }
        }
    }
}
